/*
 * Drives Class1 through HTTP requests to the running test service: sessions, section choice, month
 * filtering, a per-request company and refused inputs.
 */
using Xunit;

namespace tests
{
    public class Class1Tests
    {
        /// <summary>
        /// Spans all of 2024, so no transaction in the data is left out by month.
        /// </summary>
        private const string Year = "datefrm=202401&dateto=202412";

        [Fact]
        public void Session_key_answers_accounts_and_customers_once()
        {
            string session = TestService.Get("initiateconnection");
            Assert.NotEqual(TestService.Field(session, "uniquekey"),
                TestService.Field(TestService.Get("initiateconnection"), "uniquekey"));
            Assert.Equal("{\"Accounts\": {\"1920\": \"Bank\"},\"Customers\": " +
                "{\"10001\": {\"Number\": \"10001\",\"Name\": \"Cust\",\"OrgNumber\": \"911\"}}}",
                TestService.GetDecrypted("3", Year));

            // A session key serves a single request: its second use, like a request without any
            // key, is refused.
            string request = "3?uniquekey=" + TestService.Field(session, "uniquekey") + "&" + Year;
            Assert.Contains("Data", TestService.Get(request));
            Assert.Equal("{\"Error\":Invalid Request}", TestService.Get(request));
            Assert.Equal("{\"Error\":Invalid Request}", TestService.Get("3?" + Year));
        }

        [Fact]
        public void Transactions_are_kept_within_the_months()
        {
            string json = TestService.GetDecrypted("32", "datefrm=202402&dateto=202403");
            // Of February and March only transactions 3 and 4 are expected; 2, dated 31 January,
            // and 5, dated 1 April, fall outside.
            Assert.Matches("^\\{\"Transactions\": \\{\"3\": .*\"4\": \\{[^{]*\\}\\}\\}$", json);
            Assert.DoesNotContain("\"2\":", json);
            Assert.DoesNotContain("\"5\":", json);
        }

        [Fact]
        public void Visma_inputs_choose_the_company_for_that_request()
        {
            Assert.Equal("{\"Accounts\": {\"3000\": \"Other\"}}", TestService.GetDecrypted("1", Year +
                "&vismacompanyid=1234&vismasiteid=site&vismausername=user&vismapassword=secret"));
            // Without the Visma inputs the next request is back on company 9999, because
            // ProcessingRequest reconnects each time.
            Assert.Equal("{\"Accounts\": {\"1920\": \"Bank\"}}", TestService.GetDecrypted("1", Year));
            Assert.Equal("{\"Error\":Invalid visma business inputs}",
                TestService.Get("1?uniquekey=" + TestService.Field(TestService.Get("initiateconnection"), "uniquekey") +
                    "&" + Year + "&vismacompanyid=1234"));
        }

        [Fact]
        public void Invalid_dates_and_missing_tablenum_are_refused()
        {
            string key = TestService.Field(TestService.Get("initiateconnection"), "uniquekey");
            // Section 64 is refused, and so is a four-digit datefrm, as an invalid datefrom.
            Assert.Equal("{\"Error\":Invalid Request}", TestService.Get("64?uniquekey=" + key + "&" + Year));
            Assert.Equal("{\"Error\":Invalid datefrom}",
                TestService.Get("1?uniquekey=" + key + "&datefrm=2024&dateto=202412"));
        }
    }
}
