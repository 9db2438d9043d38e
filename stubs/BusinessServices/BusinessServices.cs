// Stand-in for the ERP's Business Services client library and its server, which can't be had here.
// Only the types and members that src/Service1.cs calls. The server is one XML file of companies,
// tables, rows and column values, whose path is in the environment variable BUSINESS_SERVICES_DATA:
// <companies><company no="9999"><table no="65"><row><column no="1480">1920</column>...</row></table></company></companies>
// Sign-in is not rebuilt: any credentials are accepted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Description;
using System.Xml.Linq;
using Visma.BusinessServices.Generic;

namespace Visma.BusinessServices.Client
{
    public class GenericServiceClient
    {
        public ClientCredentials ClientCredentials { get; } = new ClientCredentials();

        // The server's data for one company, or null when the data file lacks it.
        internal XElement ReadCompany(int companyNo)
        {
            XElement companies = XElement.Load(Environment.GetEnvironmentVariable("BUSINESS_SERVICES_DATA"));
            return companies.Elements("company").FirstOrDefault(c => (int)c.Attribute("no") == companyNo);
        }
    }

    public class Credentials
    {
        private readonly string userName;
        private readonly string password;

        public Credentials(string siteId, string userName, string password)
        {
            this.userName = userName;
            this.password = password;
        }

        public void Apply(ClientCredentials clientCredentials)
        {
            clientCredentials.UserName.UserName = userName;
            clientCredentials.UserName.Password = password;
        }
    }
}

namespace Visma.BusinessServices.Generic
{
    public enum CultureId
    {
        English___United_Kingdom
    }

    public enum ComparisonOperator
    {
        IsGreater
    }
}

namespace Visma.BusinessServices.Wrapper
{
    using Visma.BusinessServices.Client;

    public class RequestBuilder
    {
        internal readonly List<RowsSelection> selections = new List<RowsSelection>();

        public Context AddContext()
        {
            return new Context(this);
        }

        // Runs the selections added since the last Dispatch against the server's data.
        public ResponseReader Dispatch(GenericServiceClient client)
        {
            ResponseReader reader = new ResponseReader();
            foreach (RowsSelection selection in selections)
            {
                XElement company = client.ReadCompany(selection.context.CompanyNo);
                if (company == null)
                {
                    reader.AllSucceeded = false;
                    continue;
                }
                ProjectionResult result = new ProjectionResult();
                IEnumerable<XElement> rows = company.Elements("table")
                    .Where(t => (int)t.Attribute("no") == selection.tableNo)
                    .SelectMany(t => t.Elements("row"));
                foreach (XElement row in rows.Where(selection.Passes))
                {
                    result.ResultSet.ResultRows.Add(new ResultRow(
                        selection.projection.columns.Distinct().ToDictionary(c => c, c => RowsSelection.Value(row, c))));
                }
                reader.OperationResultDictionary[reader.OperationResultDictionary.Count] = result;
            }
            selections.Clear();
            return reader;
        }
    }

    public class Context
    {
        private readonly RequestBuilder request;

        internal Context(RequestBuilder request)
        {
            this.request = request;
        }

        public int CompanyNo { get; set; }
        public CultureId CultureId { get; set; }
        public string UserName { get; set; }
        public string SiteId { get; set; }

        public Table UseTable(int tableNo)
        {
            return new Table(tableNo, this, request);
        }
    }

    public class Table
    {
        private readonly int tableNo;
        private readonly Context context;
        private readonly RequestBuilder request;

        internal Table(int tableNo, Context context, RequestBuilder request)
        {
            this.tableNo = tableNo;
            this.context = context;
            this.request = request;
        }

        public RowsSelection SelectRows()
        {
            RowsSelection selection = new RowsSelection(tableNo, context);
            request.selections.Add(selection);
            return selection;
        }
    }

    public class RowsSelection
    {
        internal readonly int tableNo;
        internal readonly Context context;
        internal readonly Projection projection = new Projection();
        private readonly List<KeyValuePair<int, long>> greaterThan = new List<KeyValuePair<int, long>>();

        internal RowsSelection(int tableNo, Context context)
        {
            this.tableNo = tableNo;
            this.context = context;
        }

        public RowsSelection Rows
        {
            get { return this; }
        }

        // IsGreater is the one operator the service uses; a row without the column counts as 0.
        public void IntegerColumnValue(int column, ComparisonOperator comparison, long value)
        {
            greaterThan.Add(new KeyValuePair<int, long>(column, value));
        }

        public Projection ProjectColumns()
        {
            return projection;
        }

        internal bool Passes(XElement row)
        {
            return greaterThan.All(c => long.Parse(Value(row, c.Key) ?? "0") > c.Value);
        }

        internal static string Value(XElement row, int column)
        {
            return row.Elements("column").Where(c => (int)c.Attribute("no") == column).Select(c => c.Value).FirstOrDefault();
        }
    }

    public class Projection
    {
        internal readonly List<int> columns = new List<int>();

        public void AddColumn(int column)
        {
            columns.Add(column);
        }
    }

    public class ResponseReader
    {
        public bool AllSucceeded { get; internal set; } = true;
        public Dictionary<int, OperationResult> OperationResultDictionary { get; } = new Dictionary<int, OperationResult>();
    }

    public class OperationResult
    {
    }

    public class ProjectionResult : OperationResult
    {
        public ResultSet ResultSet { get; } = new ResultSet();
    }

    public class ResultSet
    {
        public List<ResultRow> ResultRows { get; } = new List<ResultRow>();
    }

    public class ResultRow
    {
        private readonly Dictionary<int, string> values;

        internal ResultRow(Dictionary<int, string> values)
        {
            this.values = values;
        }

        // A projected column without a value reads as 0 or empty; one that was not projected throws.
        public long GetInt64Value(int column)
        {
            return string.IsNullOrEmpty(values[column]) ? 0 : long.Parse(values[column]);
        }

        public string GetStringValue(int column)
        {
            return values[column] ?? "";
        }
    }
}
