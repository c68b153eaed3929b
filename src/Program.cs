/*
 * Reads a date given as yyMMdd in the single argument and downloads NBP average exchange rate
 * tables A and then B for that date as XML. It writes each currency code with its mid rate to
 * ksyyMMdd.txt in the current directory. When a table is missing for a day (HTTP 404), the same
 * table is requested for the previous day, up to 7 dates for A and up to 14 for B. Rates from both
 * tables go into one list in download order. The file starts with 3 when both tables were read and
 * with 0 otherwise, and bad arguments produce no file.
 */
using System;
using System.IO;
using System.Net;
using System.Globalization;
using System.Xml;
using System.Collections.Generic;

namespace NBP
{
    public class Program
    {
        public static int Main(String[] args)
        {
            // The argument must be exactly six characters, read as a two-digit year, month and
            // day; for example "240315" gives yy "24", mm "03" and dd "15".
            if ((args.Length == 1) && (args[0].Length == 6))
            {
                String yy = args[0].Substring(0, 2);
                String mm = args[0].Substring(2, 2);
                String dd = args[0].Substring(4, 2);

                int iyy, imm, idd;
                if (int.TryParse(yy, out iyy) && int.TryParse(mm, out imm) && int.TryParse(dd, out idd))
                {
                    // Years are taken as 20yy, so "24" becomes 2024.
                    iyy += 2000;

                    // The month is checked before DaysInMonth is called, because the && chain
                    // stops early and DaysInMonth throws for a month outside 1 to 12. A day past
                    // the month's end, such as "240230", also fails, and then no file is written.
                    if ((iyy >= DateTime.MinValue.Year) && (iyy <= DateTime.MaxValue.Year) && (imm >= 1) && (imm <= 12) && (idd >= 1) && (idd <= DateTime.DaysInMonth(iyy, imm)))
                    {
                        DateTime Date = new DateTime(iyy, imm, idd);
                        // requestedDate keeps the asked-for day, because Date moves back on each
                        // fallback; table B restarts from it and the file name uses it.
                        DateTime requestedDate = Date;
                        Boolean done = false;
                        Boolean bad = false;
                        // Retry budget for table A: the number of dates it may try.
                        int n = 7;
                        List<Currency> currencies = new List<Currency>();
                        // Base address of the NBP Web API; NBP_API points it elsewhere, e.g. at a stand-in.
                        string api = Environment.GetEnvironmentVariable("NBP_API") ?? "https://api.nbp.pl/api/";

                        // These are process-wide settings for the HTTPS requests below, so they
                        // are set before the first download.
                        ServicePointManager.Expect100Continue = true;
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        do
                        {
                            // Only the 404 branch below sets done back to false, so every other
                            // outcome ends the loop after this pass.
                            done = true;

                            try
                            {
                                // With Date 2024-03-15 this gives
                                // "{api}exchangerates/tables/a/2024-03-15/", since {2:00} and
                                // {3:00} pad the month and day to two digits. api is joined
                                // directly, so it must end with a slash.
                                string uri = String.Format("{0}exchangerates/tables/a/{1}-{2:00}-{3:00}/", api, Date.Year, Date.Month, Date.Day);

                                string data;
                                using (WebClient wc = new WebClient())
                                {
                                    // Asks the API for XML, which LoadXml below parses.
                                    wc.Headers.Add("Accept", "application/xml");
                                    data = wc.DownloadString(uri);
                                }

                                XmlDocument doc = new XmlDocument();
                                doc.LoadXml(data);
                                // Finds Rate elements at any depth of the response.
                                XmlNodeList nodes = doc.GetElementsByTagName("Rate");

                                foreach (XmlNode node in nodes)
                                {
                                    // One Currency is added per Rate; a Rate without a Code or Mid
                                    // child is still added, with that property left null.
                                    Currency currency = new Currency();
                                    foreach (XmlNode child in node.ChildNodes)
                                    {
                                        if (child.Name == "Code")
                                            currency.Code = child.InnerText;
                                        else
                                        {
                                            // Mid uses a dot as its decimal separator and is
                                            // turned into a comma, so "4.0123" becomes "4,0123",
                                            // which the pl-PL parse at write time reads.
                                            if (child.Name == "Mid")
                                                currency.Value = child.InnerText.Replace('.', ',');
                                        }
                                    }

                                    currencies.Add(currency);
                                }
                            }
                            catch (WebException ex)
                            {
                                // n counts the dates left to try. With n = 7, a 404 chain tries
                                // the requested day plus up to six earlier days; a failure on the
                                // last one, or any error other than a 404, marks the run as bad.
                                if (n > 1)
                                {
                                    try
                                    {
                                        // A 404 is recognised either from the exception message or
                                        // from the status code name. When ex.Response is null or
                                        // not an HttpWebResponse, the cast or property access
                                        // throws and the catch below marks the run bad.
                                        if ((ex.Message.Contains("404")) || (((HttpWebResponse)ex.Response).StatusCode.ToString().IndexOf("NotFound", StringComparison.OrdinalIgnoreCase) >= 0))
                                        {
                                            done = false;
                                            n--;
                                            // Steps back one calendar day and loops again; for
                                            // example, a Sunday falls back to Saturday and then to
                                            // Friday.
                                            Date = Date.AddDays(-1);
                                        }
                                        else
                                        {
                                            bad = true;
                                        }
                                    }
                                    catch
                                    {
                                        bad = true;
                                    }
                                }
                                else
                                    bad = true;
                            }
                            catch
                            {
                            }
                        } while (!done);

                        // Table B is fetched only when table A was read; otherwise the file gets
                        // just "0".
                        if (done && !bad)
                        {
                            // Table B gets a larger budget: the requested day plus up to 13
                            // earlier days. It starts again from requestedDate, not from the day
                            // where table A was found.
                            n = 14;
                            Date = requestedDate;

                            do
                            {
                                done = true;

                                try
                                {
                                    string uri = String.Format("{0}exchangerates/tables/b/{1}-{2:00}-{3:00}/", api, Date.Year, Date.Month, Date.Day);

                                    string data;
                                    using (WebClient wc = new WebClient())
                                    {
                                        wc.Headers.Add("Accept", "application/xml");
                                        data = wc.DownloadString(uri);
                                    }

                                    XmlDocument doc = new XmlDocument();
                                    doc.LoadXml(data);
                                    XmlNodeList nodes = doc.GetElementsByTagName("Rate");

                                    foreach (XmlNode node in nodes)
                                    {
                                        Currency currency = new Currency();
                                        foreach (XmlNode child in node.ChildNodes)
                                        {
                                            if (child.Name == "Code")
                                                currency.Code = child.InnerText;
                                            else
                                            {
                                                if (child.Name == "Mid")
                                                    currency.Value = child.InnerText.Replace('.', ',');
                                            }
                                        }

                                        // Table B rates are appended after table A's in the same
                                        // list, so the file lists table A's currencies first.
                                        currencies.Add(currency);
                                    }
                                }
                                catch (WebException ex)
                                {
                                    // Same 404 fallback as for table A, counting down from 14.
                                    if (n > 1)
                                    {
                                        try
                                        {
                                            if ((ex.Message.Contains("404")) || (((HttpWebResponse)ex.Response).StatusCode.ToString().IndexOf("NotFound", StringComparison.OrdinalIgnoreCase) >= 0))
                                            {
                                                done = false;
                                                n--;
                                                Date = Date.AddDays(-1);
                                            }
                                            else
                                            {
                                                bad = true;
                                            }
                                        }
                                        catch
                                        {
                                            bad = true;
                                        }
                                    }
                                    else
                                        bad = true;
                                }
                                catch
                                {
                                }
                            } while (!done);
                        }

                        // The file name comes from the requested date, for example ks240315.txt,
                        // even when the rates are from an earlier day. FileMode.Create replaces
                        // any existing file.
                        using (FileStream stream = new FileStream(Path.Combine(Directory.GetCurrentDirectory(), String.Format("ks{0:yyMMdd}.txt", requestedDate)), FileMode.Create, FileAccess.Write))
                        {
                            using (StreamWriter sw = new StreamWriter(stream))
                            {
                                if (done && !bad)
                                {
                                    // A first line of 3 marks a run where both tables were read,
                                    // and 0 marks a failed one; rate lines follow only after 3.
                                    sw.WriteLine("3");
                                    // Each entry is written as the code, a space, then the decimal
                                    // formatted with the current culture, so "USD 3,9876" or "USD
                                    // 3.9876" depending on that culture.
                                    foreach (Currency currency in currencies)
                                    {
                                        decimal value;
                                        // Entries without a parseable Mid value are left out. A
                                        // null Value makes TryParse return false. Value holds a
                                        // comma, so it is read with the Polish culture.
                                        if (decimal.TryParse(currency.Value, NumberStyles.Number, CultureInfo.GetCultureInfo("pl-PL"), out value))
                                            sw.WriteLine(String.Format("{0} {1}", currency.Code, value));
                                    }
                                }
                                else
                                    sw.WriteLine("0");

                                sw.Close();
                                stream.Close();
                            }
                        }
                    }
                }
            }

            // Returns 0 in every case, including bad arguments and failed downloads; the outcome
            // shows only in the file's first line, or in no file being written.
            return 0;
        }
    }
}
