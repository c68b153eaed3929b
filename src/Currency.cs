/*
 * Holds one rate entry: a currency code and its mid rate as text.
 */
namespace NBP
{
    public class Currency
    {
        public string Code { get; set; }
        public string Value { get; set; }
    }
}
