/*
 * Loads the smart-card registry XML from the program's own directory, then builds a plug-and-play
 * reader monitor whose factory callback creates each reader object, gives it a card factory and
 * hooks its insert and remove events to console output. After the wait, monitoring is stopped,
 * joined and the environment torn down, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SelleMex;

// Watches the PC/SC readers and prints every card of the registry that is plugged in, until Enter or end of input.
string registry = Path.Combine(AppContext.BaseDirectory, "SmartCardRegistry.xml");
Console.WriteLine("InitialiseSmartCardEnvironment: " + SmartCardConfig.InitialiseSmartCardEnvironment(registry));

var monitor = new SmartCardReaderMonitor();
monitor.OnCreateCardReader = attribs =>
{
    var reader = new SmartCardReader(attribs);
    // Every detected card is wrapped as an AgnosticSmartCard built from the context handle and
    // card attributes alone.
    reader.OnCreateSmartCard = (hContext, cardReader, cardAttribs) => new AgnosticSmartCard(hContext, cardAttribs);
    reader.OnCardDetected += card =>
    {
        card.GetATR(out string atr);
        card.GetSerialNumber(out string serial);
        // labels can come back null, hence the fallback to an empty list below.
        card.EnumerateAssociatedAppletContent(out List<string> labels);
        Console.WriteLine("Card in '" + reader.CardReaderName + "': ATR " + atr + ", serial " + serial
                          + ", labels [" + string.Join(", ", labels ?? new List<string>()) + "]");
    };
    reader.OnCardRemoved += (card, status) => Console.WriteLine("Card removed from '" + reader.CardReaderName + "' (" + status + ")");
    return reader;
};
monitor.OnAddedCardReader = reader => Console.WriteLine("Reader added: " + reader.CardReaderName);
Console.WriteLine("StartCardReaderMonitor: " + monitor.StartCardReaderMonitor(SmartCardReaderMonitorType.PLUGANDPLAY));
Console.WriteLine("Watching readers; press Enter to stop.");

Console.In.ReadLine();

monitor.StopCardReaderMonitor();
monitor.WaitForCardReaderMonitor();
Console.WriteLine("UninitializeSmartCardEnvironment: " + SmartCardConfig.UninitializeSmartCardEnvironment());
