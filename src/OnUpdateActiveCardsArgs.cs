/*
 * Empty event-argument type passed with OnUpdateActiveSmartCards notifications; it carries no
 * data.
 */
using SelleMex;
namespace SelleMex
{
    public class OnUpdateActiveCardsArgs
    {
    };
}
