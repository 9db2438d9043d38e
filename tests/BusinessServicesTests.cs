/*
 * Checks that Service1's readers turn company 9999's rows in TestService.Data into dictionaries,
 * and that a company the data file lacks gives empty results.
 */
using System.Linq;
using solverio;
using Xunit;

namespace tests
{
    public class BusinessServicesTests
    {
        public BusinessServicesTests()
        {
            // the test service writes the data file and points the stand-in at it
            Assert.NotNull(TestService.Url);
            // xUnit builds the class anew for each test, so each one reconnects to the default
            // company even after the other test switched it.
            Service1.client = null;
            Service1.ConnectToWellalia();
        }

        [Fact]
        public void Get_methods_read_the_rows_of_company_9999()
        {
            Assert.Equal("Bank", Assert.Single(Service1.GetAccounts()).Value);
            Assert.Equal("911", Assert.Single(Service1.GetCustomers()).Value["OrgNumber"]);
            Assert.Equal("Supp", Assert.Single(Service1.GetSuppliers()).Value["Name"]);
            Assert.Equal("E1", Assert.Single(Service1.GetEmployees()).Value["ExtId"]);
            Assert.Equal("45", Assert.Single(Service1.GetProducts()).Value["price_unit"]);
            var transactions = Service1.GetTransactions();
            // Transaction 1 is expected to be missing, and transaction 2, which has no customer
            // column, reads its CustomerNo as 0.
            Assert.Equal(new[] { "2", "3", "4", "5" }, transactions.Keys.OrderBy(k => k));
            Assert.Equal("10001", transactions["3"]["CustomerNo"]);
            Assert.Equal("0", transactions["2"]["CustomerNo"]);
        }

        [Fact]
        public void Company_the_data_lacks_gives_nothing()
        {
            Service1.context.CompanyNo = 4321;
            Assert.Empty(Service1.GetAccounts());
            Assert.Empty(Service1.GetTransactions());
        }
    }
}
