// Stand-in for the NBP Web API (api.nbp.pl), not the real service: it serves only the exchange-rate
// tables, GET <prefix>api/exchangerates/tables/<table>/<yyyy-MM-dd>/, as XML built from a rates file
// of lines such as "A 2024-01-15 USD 4.0123". Run as: NbpApi.exe http://localhost:8089/ rates.txt
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace NbpApi
{
    public class Server
    {
        readonly HttpListener listener = new HttpListener();
        // Each rate as its table, date, code and mid, in the file's order.
        readonly string[][] rates;

        public Server(string prefix, string ratesFile)
        {
            listener.Prefixes.Add(prefix);
            rates = File.ReadAllLines(ratesFile).Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Where(parts => parts.Length == 4).ToArray();
        }

        public static void Main(string[] args)
        {
            new Server(args[0], args[1]).Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                        Answer(listener.GetContext());
                }
                catch
                {
                    // Stop closes the listener, which ends the wait for the next request.
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Answer(HttpListenerContext context)
        {
            int status = 404;
            string body = "404 NotFound";
            Match match = Regex.Match(context.Request.Url.AbsolutePath, "api/exchangerates/tables/([^/]*)/([^/]*)/?$");
            DateTime date;
            if (match.Success)
            {
                string table = match.Groups[1].Value.ToUpperInvariant();
                string day = match.Groups[2].Value;
                string[][] found = rates.Where(rate => rate[0] == table && rate[1] == day).ToArray();
                // Only tables A and B pass here, while the NBP service also serves table C.
                if ((table != "A" && table != "B") || !DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    status = 400;
                    body = "400 BadRequest - Invalid parameters";
                }
                else if (date > DateTime.Today)
                {
                    status = 400;
                    body = "400 BadRequest - Invalid date range";
                }
                else if (found.Length == 0)
                    body = "404 NotFound - No data available";
                else
                {
                    status = 200;
                    // The body is always XML, whatever the query string or Accept header says,
                    // while the NBP service answers JSON unless XML is asked for; its tables also
                    // carry a No element and its rates a Currency element.
                    body = new XElement("ArrayOfExchangeRatesTable", new XElement("ExchangeRatesTable",
                        new XElement("Table", table),
                        new XElement("EffectiveDate", day),
                        new XElement("Rates", found.Select(rate => new XElement("Rate", new XElement("Code", rate[2]), new XElement("Mid", rate[3])))))).ToString();
                    context.Response.ContentType = "application/xml";
                }
            }

            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
