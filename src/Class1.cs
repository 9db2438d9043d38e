/*
 * Hands out per-session AES keys and answers data requests by reading chosen ERP data sets,
 * turning them into JSON and returning that JSON encrypted. InitiateSession makes a new key and IV
 * and returns them as base64 twice: through its ref parameters and in a JSON answer with the
 * session key. ProcessingRequest takes those strings back as aes_key and aes_iv. It then
 * reconnects Service1's static client, can point it at another company, and gathers the sections
 * whose bits are set in apitype. It keeps only transactions inside the month range and returns the
 * ciphertext under "Data".
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using solverio;
using Visma.BusinessServices.Client;

namespace wellalia_visma
{
    public class Class1
    {
        /// <summary>
        /// Both methods below log through this field without a check, so it must be assigned before
        /// either is called.
        /// </summary>
        public static ILog log;

        public string InitiateSession(string sessionkey, ref string aeskey, ref string aesiv)
        {
            // Aes.Create makes a fresh random key and IV, which are only read out as base64 here;
            // ProcessingRequest later rebuilds a cipher from those same strings.
            using (Aes aes = Aes.Create())
            {
                aeskey = Convert.ToBase64String(aes.Key);
                aesiv = Convert.ToBase64String(aes.IV);
            }
            log.Info("Session opened: " + sessionkey);
            return Service1.DictionaryToJson(new Dictionary<string, string>
            {
                { "uniquekey", sessionkey },
                { "aeskey", aeskey },
                { "aesiv", aesiv }
            });
        }

        public string ProcessingRequest(int apitype, bool returnOutput, string dateFrom, string dateTo,
            bool modDateReq, string compid, string userMod, string passMod, string site,
            string aes_key, string aes_iv, int tablenum)
        {
            // connect anew, so that a request's own company and credentials don't carry over to the next
            Service1.client = null;
            Service1.ConnectToWellalia();
            // Only when modDateReq is set are the request's credentials, company and site applied
            // to the new connection. Otherwise the reconnection's defaults stand, which the tests
            // show as company 9999 after a request that chose 1234. int.Parse throws
            // FormatException on a non-numeric compid.
            if (modDateReq)
            {
                new Credentials(site, userMod, passMod).Apply(Service1.client.ClientCredentials);
                Service1.context.CompanyNo = int.Parse(compid);
                Service1.context.SiteId = site;
            }
            log.Info("Reading api type " + apitype + " of company " + Service1.context.CompanyNo);

            Dictionary<string, string> sets = new Dictionary<string, string>();
            // Each test needs every bit of the constant set, and several sections can be asked for
            // at once; the tests send 3 and get both Accounts and Customers.
            if ((apitype & Service1.accid) == Service1.accid)
            {
                sets["Accounts"] = Service1.DictionaryToJson(Service1.GetAccounts());
            }
            if ((apitype & Service1.custid) == Service1.custid)
            {
                sets["Customers"] = Service1.DictionaryToJsonDepth2(Service1.GetCustomers());
            }
            if ((apitype & Service1.suppid) == Service1.suppid)
            {
                sets["Suppliers"] = Service1.DictionaryToJsonDepth2(Service1.GetSuppliers());
            }
            if ((apitype & Service1.empid) == Service1.empid)
            {
                sets["Employees"] = Service1.DictionaryToJsonDepth2(Service1.GetEmployees());
            }
            if ((apitype & Service1.productid) == Service1.productid)
            {
                sets["Products"] = Service1.DictionaryToJsonDepth2(Service1.GetProducts());
            }
            if ((apitype & Service1.transactionid) == Service1.transactionid)
            {
                // VoucherDate is yyyyMMdd; dateFrom and dateTo are the months yyyyMM, both included
                long monthFrom = long.Parse(dateFrom);
                long monthTo = long.Parse(dateTo);
                Dictionary<string, Dictionary<string, string>> transactions = Service1.GetTransactions()
                    .Where(t =>
                    {
                        // Dividing by 100 drops the day: 20240131 gives 202401, so with dateFrom
                        // 202402 and dateTo 202403 it is dropped, 20240201 and 20240331 are kept,
                        // and 20240401 is dropped.
                        long month = long.Parse(t.Value["VoucherDate"]) / 100;
                        return month >= monthFrom && month <= monthTo;
                    })
                    .ToDictionary(t => t.Key, t => t.Value);
                sets["Transactions"] = Service1.DictionaryToJsonDepth2(transactions);
            }

            // Each section's JSON is nested as an object, giving {"Accounts": {...},"Customers":
            // {...}} as the tests expect, and the whole text is encrypted as UTF-8.
            byte[] json = Encoding.UTF8.GetBytes(Service1.DictionaryToJsonLevel2(sets));
            using (Aes aes = Aes.Create())
            {
                // A malformed base64 string throws FormatException, and a key or IV of a size AES
                // does not take throws CryptographicException.
                aes.Key = Convert.FromBase64String(aes_key);
                aes.IV = Convert.FromBase64String(aes_iv);
                // CBC with PKCS7 padding is what the test client's decryptor uses by default, so
                // both sides have to keep these settings.
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] encrypted = aes.CreateEncryptor().TransformFinalBlock(json, 0, json.Length);
                return Service1.DictionaryToJson(new Dictionary<string, string>
                {
                    { "Data", Convert.ToBase64String(encrypted) }
                });
            }
        }
    }
}
