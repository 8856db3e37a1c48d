/*
 * Holds one parsed link price: its currency code text, possibly empty, and numeric value, both
 * fixed at construction.
 */
namespace Scriptorium
{
    internal sealed class OpdsPrice
    {
        private readonly string currencyCode;
        private readonly double value;

        internal OpdsPrice(string currencyCode, double value)
        {
            this.currencyCode = currencyCode;
            this.value = value;
        }

        internal string CurrencyCode { get { return currencyCode; } }

        internal double Value { get { return value; } }
    }
}
