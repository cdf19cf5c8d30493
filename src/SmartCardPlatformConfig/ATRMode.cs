namespace SmartCardPlatformConfig
{
    /// <summary>
    /// ATR mode of the platform; it selects which applet set a PIV card uses.
    /// </summary>
    public enum ATRMode
    {
        UnknownATRMode = 0,
        COMPATABILITY = 1
    }
}
