/*
 * Reads customer contacts from a shop's REST API in pages and hands them to the datasource base
 * class as rows of five strings. InitializeDatasource must run first, since it builds the
 * customers endpoint and the Basic credential that each request sends. GetTotal asks the count
 * endpoint for the full size. Each AddDatasourceRows call fetches pages through GetWebResponse and
 * keeps the page number, the position within the page and an end flag in fields, so consecutive
 * calls resume where the last one stopped. ContactRecords shapes each customer into the column
 * order declared by CreateDatasourceFields.
 */
using System;
using System.Collections.Generic;

using CloudCTI.Datasource2;

namespace RUCS2017DatasourceLightspeed
{
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class TDatasourceLightspeed : TDatasourceBase
    {
        /// <summary>
        /// Deserialized in InitializeDatasource and null until then.
        /// </summary>
        private TLightspeedDatasourceSettings mSettings;

        public TDatasourceLightspeed() { }

        /// <summary>
        /// Customers endpoint without an extension; with Language "en" it ends in "en/customers",
        /// page requests append ".json" and GetTotal appends "/count.json".
        /// </summary>
        private string _baseUrl;
        /// <summary>
        /// Set once an empty customers page is read; from then on each call returns false without
        /// sending a request.
        /// </summary>
        private bool _finished;
        /// <summary>
        /// Base64 of the key and secret joined by a colon, sent as the Basic Authorization value.
        /// </summary>
        private string _basicAuth;

        /// <summary>
        /// 1-based number of the next page to request; it advances only after every customer on a
        /// page has been read.
        /// </summary>
        private int _page = 1;

        /// <summary>
        /// Customers of the current page already read, so a call that leaves mid-page is resumed
        /// at the next customer.
        /// </summary>
        private int _item;

        protected override bool AddDatasourceRows(
            ref int aIndex,
            int aRequestSize,
            int? aTotal,
            List<string[]> aList)
        {
            return AddDatasourceRowsContacts(ref aIndex, aRequestSize, aTotal, aList);
        }

        /// <summary>
        /// Fills aList until it holds aRequestSize rows or the data runs out. Returns true when
        /// reading worked, and false at the end of the data, past aTotal or on any error; errors
        /// also set Failed.
        /// </summary>
        protected bool AddDatasourceRowsContacts(
            ref int aIndex,
            int aRequestSize,
            int? aTotal,
            List<string[]> aList)
        {
            try
            {
                // Check boundaries.
                // aIndex is 0 based, aTotal is the full size of the datasource.
                if (aIndex >= aTotal)
                {
                    // Reached when aIndex is at or past aTotal; a null aTotal makes that test
                    // false, so reading goes on until an empty page.
                    return false;
                }

                if (_finished)
                {
                    return false;
                }

                try
                {
                    do
                    {
                        // Asks for up to 250 customers per page, with only the fields used below;
                        // a null response means the request failed for good.
                        var response = this.GetWebResponse($"{_baseUrl}.json?limit=250&fields=id,firstname,middlename,lastname,phone,mobile&page={_page}");

                        if (response != null)
                        {
                            using (var sr = new StreamReader(response.GetResponseStream()))
                            {
                                var data = JObject.Parse(sr.ReadToEnd());
                                var customers = data["customers"];
                                // An empty customers array marks the end of the data.
                                if (customers.HasValues)
                                {
                                    // Skip resumes at the customer after the last one read by an
                                    // earlier call that left mid-page.
                                    foreach (var item in customers.Skip(_item))
                                    {
                                        // Counted before the checks, so customers that give no row
                                        // are still passed over on resume.
                                        _item++;
                                        var id = (string)item["id"];
                                        // Only the name parts present are joined, with single spaces.
                                        var name = string.Join(" ", new[] { (string)item["firstname"], (string)item["middlename"], (string)item["lastname"] }.Where(aPart => !string.IsNullOrEmpty(aPart)));
                                        var phone = (string)item["phone"];
                                        var mobile = (string)item["mobile"];

                                        // A customer with no id, or with neither phone nor mobile,
                                        // gives no row but still counts as read.
                                        if (!string.IsNullOrEmpty(id))
                                        {
                                            if (!string.IsNullOrEmpty(phone) || !string.IsNullOrEmpty(mobile))
                                            {
                                                aList.Add(this.ContactRecords(id, name, phone, mobile));

                                                // Advances once per row added, so it tracks rows
                                                // handed out rather than customers read.
                                                aIndex++;

                                                if (aList.Count >= aRequestSize)
                                                {
                                                    // Leaving mid-page keeps the page, so the next call
                                                    // goes on after the last customer read.
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    // Example: with aRequestSize 100 and a full page of 250
                                    // customers that all qualify, the break leaves _item at 100
                                    // and the page stays, so the next call skips those 100; once
                                    // _item reaches 250, the next page is requested from its
                                    // start.
                                    if (_item == customers.Count())
                                    {
                                        _page++;
                                        _item = 0;
                                    }
                                }
                                else
                                {
                                    _finished = true;
                                }
                            }
                        }
                        else
                        {
                            // Failed marks the run as broken, as opposed to the plain end of data.
                            this.Failed = true;
                            return false;
                        }
                    } while (!_finished && aList.Count < aRequestSize);
                }
                catch (Exception ex)
                {
                    // Parse errors, stream errors and a missing customers key, which makes
                    // HasValues throw, land here and are logged at DEBUG only.
                    FireLogEvent(TDatasourceLogLevelEnum.DEBUG, $"Exception while getting records: {ex.Message}");
                    FireLogEvent(TDatasourceLogLevelEnum.DEBUG, $"Stacktrace: {ex.StackTrace}");

                    this.Failed = true;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Catches anything thrown outside the inner block, which holds only the boundary
                // checks.
                this.FireLogEvent(TDatasourceLogLevelEnum.ERROR, $"Exception in AddDatasourceRowsContacts: e={ex.Message}");
                this.Failed = true;
                return false;
            }
        }

        /// <summary>
        /// Sends an authenticated GET and returns the response, or null when the request failed.
        /// Only HTTP 429 is retried, and aRetries counts all attempts.
        /// </summary>
        protected WebResponse GetWebResponse(string aUrl, int aRetries = 3)
        {
            int attempts = 0;

            bool retry = true;
            WebResponse response = null;
            do
            {
                var request = (HttpWebRequest)WebRequest.Create(aUrl);

                request.Method = "GET";
                request.Headers.Add("Authorization", $"Basic {_basicAuth}");
                request.Accept = "application/json";

                try
                {
                    response = request.GetResponse();
                    retry = false;
                }
                catch (WebException ex)
                {
                    FireLogEvent(TDatasourceLogLevelEnum.ERROR, $"WebException: {ex.Message}");

                    var httpResponse = ex.Response as HttpWebResponse;

                    // ex.Response is null when no HTTP response came back, such as on a name
                    // resolution or connection failure; that gives a null response too.
                    FireLogEvent(TDatasourceLogLevelEnum.DEBUG, $"Http Status Code: {httpResponse?.StatusCode}");

                    // Trace with aRetries 3: the first and second 429 each wait and retry, and the
                    // third stops, so at most three requests go out and the result is null.
                    if ((int?)httpResponse?.StatusCode == 429)
                    {
                        attempts++;
                        if (attempts < aRetries)
                        {
                            // Waits five minutes before the next try and blocks the calling thread
                            // meanwhile.
                            Thread.Sleep(300000);
                            retry = true;
                        }
                        else
                        {
                            retry = false;
                            FireLogEvent(TDatasourceLogLevelEnum.ERROR, "Maximum amount of attempts reached.");
                        }
                    }
                    else
                    {
                        // Any other failure gives up at once and leaves response null.
                        retry = false;
                    }

                    // The error response holds the connection until it is closed.
                    ex.Response?.Close();
                }
            } while (retry);

            return response;
        }

        /// <summary>
        /// The five entries follow the field order of CreateDatasourceFields. A null or empty name
        /// or phone becomes an empty string, and the id also builds the pop-up address.
        /// </summary>
        protected string[] ContactRecords(string aId, string aName, string aPhone, string aMobile)
        {
            var properties = new string[5];

            properties[0] = aId;
            properties[1] = string.IsNullOrEmpty(aName) ? "" : aName;
            properties[2] = string.IsNullOrEmpty(aPhone) ? "" : aPhone;
            properties[3] = string.IsNullOrEmpty(aMobile) ? "" : aMobile;
            properties[4] = $"https://us.lightspeedapp.com/?name=customer.views.customer&form_name=view&id={aId}&tab=details";

            return properties;
        }

        /// <summary>
        /// Registration order sets the column order that ContactRecords fills; the key column holds
        /// the customer id.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            this.AddDatasourceField(new TDatasourceField
            {
                Identifier = "Identifier",
                FieldLabel = "Identifier",
                FieldType = TDatasourceFieldTypeEnum.Key
            });

            this.AddDatasourceField(new TDatasourceField
            {
                Identifier = "DisplayName",
                FieldLabel = "DisplayName",
                FieldType = TDatasourceFieldTypeEnum.DisplayName
            });

            this.AddDatasourceField(new TDatasourceField
            {
                Identifier = "PhoneNumber",
                FieldLabel = "PhoneNumber",
                FieldType = TDatasourceFieldTypeEnum.Tel
            });

            this.AddDatasourceField(new TDatasourceField
            {
                Identifier = "Mobile",
                FieldLabel = "Mobile",
                FieldType = TDatasourceFieldTypeEnum.Tel
            });

            this.AddDatasourceField(new TDatasourceField
            {
                Identifier = "PopUpUri",
                FieldLabel = "PopUpUri",
                FieldType = TDatasourceFieldTypeEnum.PopUpUri
            });
        }

        /// <summary>
        /// Must run before any request, since it sets the endpoint and the credential; bad settings
        /// surface as ArgumentException.
        /// </summary>
        protected override void InitializeDatasource(
            string aJsonDatasourceSettings,
            bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            // Settings JSON of "null" deserializes to null and is rejected below.
            mSettings = JsonConvert.DeserializeObject<TLightspeedDatasourceSettings>(aJsonDatasourceSettings);

            if (mSettings == null)
            {
                throw new ArgumentException("Invalid settings.");
            }

            try
            {
                // The cluster match is exact and case-sensitive; any other value, null included,
                // falls back to the eu endpoint.
                if (mSettings.Cluster == "eu")
                {
                    _baseUrl = "https://api.webshopapp.com/";
                }
                else if (mSettings.Cluster == "us")
                {
                    _baseUrl = "https://api.shoplightspeed.com/";
                }
                else
                {
                    this.FireLogEvent(TDatasourceLogLevelEnum.DEBUG, "Unknown cluster, used default: eu");
                    _baseUrl = "https://api.webshopapp.com/";
                }

                // A BaseUrl from the settings overrides the cluster endpoint. The language is
                // appended directly, so the BaseUrl needs its own trailing separator.
                if (!string.IsNullOrEmpty(mSettings.BaseUrl))
                {
                    _baseUrl = mSettings.BaseUrl;
                }

                _baseUrl += $"{mSettings.Language}/customers";

                // Encoded once here and reused in every request header.
                _basicAuth = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{mSettings.ApiKey}:{mSettings.ApiSecret}"));
            }
            catch
            {
                // Any failure while building the URL or credential is rethrown without the
                // original exception.
                throw new ArgumentException("Exception in creating url. Please check the settings.");
            }
        }

        /// <summary>
        /// Returns the customer count, or null when the count request failed, which leaves
        /// AddDatasourceRowsContacts with no upper bound.
        /// </summary>
        protected override int? GetTotal()
        {
            int? total = null;

            var response = GetWebResponse($"{_baseUrl}/count.json");

            if (response != null)
            {
                using (var sr = new StreamReader(response.GetResponseStream()))
                {
                    var data = JObject.Parse(sr.ReadToEnd());
                    total = (int)data["count"];
                }
            }

            return total;
        }
    }
}
