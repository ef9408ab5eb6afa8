/*
 * Describes one report parameter taken from a single text line, and can turn a query-based type
 * into a literal list of choices from the database. Parse slices the line into id, description,
 * type and default. Expand sets TypeExpanded, which stays empty until it is called. Value holds
 * the caller's chosen value and starts empty.
 */
using System;

namespace Evraro.BelvaRo.Reporting
{
    public class ReportParam
    {

        string m_ID = "";
        string m_Description = "";
        string m_Type = "";
        string m_TypeExpanded = "";
        bool m_MultiSelect;
        string m_Default = "";

        string m_Value = "";

        public ReportParam(string id, string description, string type, bool multiSelect, string defaultValue)
        {

            m_ID = id;
            m_Description = description;
            m_Type = type;
            m_MultiSelect = multiSelect;
            m_Default = defaultValue;

        }

        /// <summary>
        /// Drops the first five and last four characters and splits the rest on commas; a
        /// 20-character line keeps characters 5 through 15. Fields cannot contain commas, and fewer
        /// than four fields throws IndexOutOfRangeException.
        /// </summary>
        public static ReportParam Parse(string line)
        {
            line = line.Substring(5, line.Length - 9);
            string[] arr = line.Split(new char[] { ',' });

            bool multiSelect = false;
            // A leading '+' marks multi-select and is removed, so "+X" gives type "X" with
            // MultiSelect true.
            if (arr[2].StartsWith("+") == true)
            {
                arr[2] = arr[2].Substring(1);
                multiSelect = true;
            }


            return new ReportParam(arr[0], arr[1], arr[2], multiSelect, arr[3]);
        }

        /// <summary>
        /// A type not wrapped in "&amp;&amp;" is copied unchanged. For "&amp;&amp;query&amp;&amp;",
        /// the text between the first two markers becomes the query, with %T% replaced by the table
        /// name and %No% by the first field name.
        /// </summary>
        public void Expand(StorageDatabase.StorageDatabase database, ReportManagerParameters managerParameters)
        {

            m_TypeExpanded = m_Type;
            if (m_TypeExpanded.StartsWith("&&") == true && m_TypeExpanded.EndsWith("&&") == true)
            {
                int firstIndex = m_TypeExpanded.IndexOf("&&");
                int lastIndex = m_TypeExpanded.IndexOf("&&", firstIndex + 2);
                string query = m_TypeExpanded.Substring(firstIndex + 2, lastIndex - firstIndex - 2);
                query = query.Replace("%T%", managerParameters.TableName);
                query = query.Replace("%No%", managerParameters.FieldNames[0]);


                System.Data.DataSet dataSet = null;

                try
                {
                    dataSet = database.ExecuteQuery(query, 0, 1000);
                }
                catch (Exception)
                {
                   
                    dataSet = null;
                }

                // A failed query leaves TypeExpanded empty rather than raising.
                if (dataSet == null)
                {
                   
                    m_TypeExpanded = "";
                    return;
                }

                // Joins the first column of each row of the first table into a brace list: rows A
                // and B give "{A;B}".
                m_TypeExpanded = "{";
                foreach (System.Data.DataRow row in dataSet.Tables[0].Rows)
                {
                    m_TypeExpanded += row.ItemArray[0].ToString() + ";";
                }

		// Every row adds a trailing ';', which is swapped for the closing brace; the else branch
		// runs only with no rows, giving "{}".
		if (m_TypeExpanded.EndsWith(";") == true) {
                	m_TypeExpanded = m_TypeExpanded.Substring(0, m_TypeExpanded.Length - 1) + "}";
		} else {
                	m_TypeExpanded += "}";
		}
            }
        }

        public string ID
        {
            get
            {
                return m_ID;
            }
        }

        public string Description
        {
            get
            {
                return m_Description;
            }
        }

        public string Type
        {
            get
            {
                return m_Type;
            }
        }

        public string TypeExpanded
        {
            get
            {
                return m_TypeExpanded;
            }
        }

        public bool MultiSelect
        {
            get
            {
                return m_MultiSelect;
            }
        }

        public string Default
        {
            get
            {
                return m_Default;
            }
        }

        public string Value
        {
            get
            {
                return m_Value;
            }
            set
            {
                m_Value = value;
            }
        }
    }
}
