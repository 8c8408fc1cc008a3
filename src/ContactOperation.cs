/*
 * Looks up a phone number through the Dynamics 365 Web API, first among contacts and then among
 * accounts. It then either builds a URL that opens the matching record or puts a call-history line
 * at the front of that record's description. The lookups pass their result to the public methods
 * as one string: record id, table name and description joined by '&'. Both requests go through
 * MyWebService, using the base address and bearer token held in the AuthJson given to the
 * constructor, which is the caller's shared object.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace YsDynamics365Plugin
{
    /// <summary>
    /// Request body for creating a contact; the lower-case property names serialize unchanged and
    /// become the lastname and mobilephone attributes of the new record.
    /// </summary>
    class YsEditJson
    {
        public string lastname { get; set; }
        public string mobilephone { get; set; }
    }

    /// <summary>
    /// Body of the single-property PUT on description; it serializes to an object whose one member
    /// is value.
    /// </summary>
    class DescriptionJson
    {
        public string value { get; set; }
    };
    
    class ContactOperation
    {
        /// <summary>
        /// Holds the caller's AuthJson reference, so resource and accessToken are read from that
        /// object at each request.
        /// </summary>
        AuthJson authInfo = new AuthJson();
        
        public ContactOperation(AuthJson _authInfo)
        {
            authInfo = _authInfo;
        }

        /// <summary>
        /// Makes a number usable inside the quoted OData literal of $filter. Single quotes are
        /// doubled as OData requires. The whole value is then percent-encoded, so a '+' reaches the
        /// server as %2B instead of being read as a space. Null is treated as an empty string.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return Uri.EscapeDataString((value ?? String.Empty).Replace("'", "''"));
        }

        /// <summary>
        /// Returns "id&amp;account&amp;description" for the first account whose telephone1 contains
        /// the number, empty when none matches, or null when the request fails.
        /// </summary>
        private string FindAccount(string contactNumber)
        {
            try
            {
                // The escaped number fills the [num] placeholder; contains() matches it anywhere
                // inside telephone1, so a shortened number still finds a longer stored one.
                string url = authInfo.resource + @"/api/data/v8.2/accounts?$select=telephone1,description&$filter=contains(telephone1,'[num]')".Replace("[num]", EscapeFilterValue(contactNumber));
                string ret = MyWebService.HttpGet(url, authInfo.accessToken);
                // When the GET fails, HttpGet returns an empty string, deserialization yields no
                // JObject, and the indexing below throws into the catch; that is how a failed
                // request becomes null rather than empty.
                JObject jObject = JsonConvert.DeserializeObject(ret) as JObject;
                // An empty result array prints as [], and only that case returns empty.
                if (jObject["value"].ToString() == @"[]") //遍历空数组
                {
                    LogHelper.Log($"{DateTime.Now} Warning: Not find contact [{contactNumber}] at account.", false);
                    return String.Empty;
                }
                // Only the first match is used; the query has no $orderby, so with several
                // matching accounts the server's order decides which one is returned.
                string contactId = jObject["value"][0]["accountid"].ToString();
                string description = jObject["value"][0]["description"].ToString();

                // The description comes last so callers can recover it whole even when it contains
                // '&' itself.
                return contactId + "&account&" + description;
            }
            catch (Exception ex)
            {
                LogHelper.Log($"{DateTime.Now} Error: Find account [{contactNumber}] an exception occurs. Reason: {ex.Message}", false);
            }
            return null;
        }

        /// <summary>
        /// Looks in contacts first (telephone1 or mobilephone) and falls back to accounts, so a
        /// contact match wins over an account match. Returns the same
        /// "id&amp;table&amp;description" form, empty or null as above.
        /// </summary>
        private string FindContact(string contactNumber)
        {
            try
            {
                // Both [num] placeholders receive the same escaped value, so telephone1 and
                // mobilephone are tested against the same text.
                string url = authInfo.resource + @"/api/data/v8.2/contacts?$select=fullname,telephone1,description&$filter=contains(telephone1,'[num]') or contains(mobilephone,'[num]')".Replace("[num]", EscapeFilterValue(contactNumber));
                string ret = MyWebService.HttpGet(url, authInfo.accessToken);
                JObject jObject = JsonConvert.DeserializeObject(ret) as JObject;
                if (jObject["value"].ToString() == @"[]") //遍历空数组
                {
                    // An empty contact result hands the decision to the account search, whose
                    // empty or null result is returned unchanged.
                    return FindAccount(contactNumber);
                }
                string contactId = jObject["value"][0]["contactid"].ToString();
                string description = jObject["value"][0]["description"].ToString();

                return contactId + "&contact&" + description;
            }
            catch (Exception ex)
            {
                LogHelper.Log($"{DateTime.Now} Error: Find contact [{contactNumber}] an exception occurs. Reason: {ex.Message}", false);
            }
            return null;
        }

        private string CreateNewContact(string contactNumber)
        {
            LogHelper.Log($"{DateTime.Now} Notice: Create new contact {contactNumber}.", false);
            try
            {
                // The last name is fixed placeholder text and the number is stored only as
                // mobilephone, which the mobilephone test in FindContact matches on a later call.
                string httpbody = JsonConvert.SerializeObject(new YsEditJson() { lastname = @"Edit Last Name", mobilephone = $"{contactNumber}" });
                string url = authInfo.resource + @"/api/data/v8.2/contacts?$select=fullname";
                // With a token, HttpPost asks for return=representation, so the created record
                // comes back in the body and its contactid can be read.
                string ret = MyWebService.HttpPost(url, httpbody, authInfo.accessToken);
                LogHelper.Log($"{DateTime.Now} Notice: Create new contact httpreponse: {ret} .", false);
                // An empty reply means the POST failed; a body without contactid makes the
                // indexing throw into the catch. Either way the result is empty.
                if (!String.IsNullOrEmpty(ret))
                {
                    JObject jObject = JsonConvert.DeserializeObject(ret) as JObject;
                    return jObject["contactid"].ToString();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log($"{DateTime.Now} Error: Create new contact [{contactNumber}] an exception occurs. Reason: {ex.Message}", false);
            }
            return String.Empty;
        }

        /// <summary>
        /// Returns the record URL to open, or empty when the lookup fails, or nothing is found and
        /// creation is off or fails. New records are always created as contacts.
        /// </summary>
        public string ShowContact(string contactNumber, bool createIfNotFound)
        {
            string sysid = "";
            string table = "";
            LogHelper.Log($"{DateTime.Now} Notice: open contact {contactNumber}.", false);
            string findRet = FindContact(contactNumber);
            // findRet is null when a request failed and empty when nothing matched; only the empty
            // case may create a record.
            if (String.IsNullOrEmpty(findRet))
            {
                if (createIfNotFound && findRet != null)
                {
                    sysid = CreateNewContact(contactNumber);
                    table = "contact";
                }
                else
                {
                    LogHelper.Log($"{DateTime.Now} Error: Open contact {contactNumber} failed.", false);
                    return String.Empty;
                }
            }
            else
            {
                // Only the id and table parts are used here, so a '&' inside the description does
                // not matter.
                string[] arrRet = findRet.Split('&');
                sysid = arrRet[0];
                table = arrRet[1];
            }

            // sysid is empty here only when creation failed, which is logged below.
            if (!String.IsNullOrEmpty(sysid))
            {
                // etn takes the table name (contact or account) and id takes the record id, so the
                // URL opens that record's form without the navigation bar or command bar.
                String url = authInfo.resource + @"/main.aspx?navbar=off&cmdbar=false&pagetype=entityrecord&etn=[table]&id=".Replace("[table]", table) + sysid;
                LogHelper.Log($"url = {url}.", false);
                return url;
            }
            LogHelper.Log($"{DateTime.Now} Error: Create contact {contactNumber} failed.", false);

            return String.Empty;
        }

        /// <summary>
        /// Puts one call-history line at the front of the found record's description. Returns true
        /// only if the PUT succeeds. No record is created when none is found.
        /// </summary>
        public bool StoreCallInformation(string contactNumber, string callType, string callState, DateTime callStart, DateTime callEnd)
        {
            LogHelper.Log($"{DateTime.Now} Notice: Store contact [{contactNumber}] call info.", false);
            string findRet = FindContact(contactNumber);
            DescriptionJson description =  new DescriptionJson();
            if (!String.IsNullOrEmpty(findRet))
            {
                string[] arrRet = findRet.Split('&');
                string sysid = arrRet[0];
                string table = arrRet[1];
                // The old description is cut from the text after the first "table&" instead of
                // being taken from the split, so any '&' in it survives. Example: for
                // id&contact&a&b the split gives table contact, and the substring gives a&b.
                string orgDescription = findRet.Substring(findRet.IndexOf(table + "&") + table.Length + 1);

                try
                {
                    // Any call type other than Inbound (case-insensitive) is written as outbound,
                    // and any state other than Answered as missed or not answered. Answered calls
                    // show the duration rounded up to whole minutes: 90 seconds gives
                    // Math.Ceiling(1.5) = 2, and equal start and end give 0. callStart is printed
                    // in the current culture's format.
                    string curData = string.Equals(callType, "Inbound", StringComparison.CurrentCultureIgnoreCase) ?
                        (string.Equals(callState, "Answered", StringComparison.CurrentCultureIgnoreCase) ? 
                        $"{callStart}: Inbound call from number {contactNumber} ({Math.Ceiling((callEnd - callStart).TotalMinutes)} minutes)\r\n" : $"{callStart}: Missed inbound call from number {contactNumber}\r\n") : (string.Equals(callState, "Answered", StringComparison.CurrentCultureIgnoreCase) ?
                        $"{callStart}: Outbound call to number {contactNumber} ({Math.Ceiling((callEnd - callStart).TotalMinutes)} minutes)\r\n" : $"{callStart}: Not answered outbound call to number {contactNumber}\r\n");

                    // Produces a path such as contacts(id)/description, which updates only the
                    // description property of that record.
                    string url = authInfo.resource + @"/api/data/v8.2/[table]s({0})/description".Replace("[table]", table).Replace(@"{0}", sysid);
                    // The new line is placed before the old text, so the newest call is at the
                    // top.
                    description.value = curData + orgDescription;
                    string httpbody = JsonConvert.SerializeObject(description);
                    string ret = MyWebService.HttpPut(url, httpbody, authInfo.accessToken);
                    // HttpPut returns null only on failure; a successful update with an empty body
                    // gives an empty string and still counts as success.
                    if (ret != null)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Log($"{DateTime.Now} Error: Store contact [{contactNumber}] call info an exception occurs. Reason:{ex.Message}", false);
                }
            }
            else
            {
                LogHelper.Log($"{DateTime.Now} Warning: Not find contact {contactNumber} before store call info.", false);
            }

            return false;
        }
    }
}
