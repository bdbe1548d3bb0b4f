/*
 * A typed ADO.NET DataSet that holds the plug-in settings in two tables: Assembly, whose rows get
 * an auto-increment integer key, and AssemblyValues, whose rows point back to an assembly by that
 * key. The constructor creates both tables and registers them in Tables. Each table overrides row
 * creation so that NewRow yields its typed row class, and the typed Add methods build on that. No
 * relation or constraint ties the two tables, so callers keep the AssemblyID link themselves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SAL.Flatbed
{
    /// <summary>
    /// The plug-in settings store's data: a row per plug-in (Assembly) and its named values (AssemblyValues).
    /// </summary>
    public class AssemblyDataSet : DataSet
    {
        public AssemblyDataTable Assembly { get; }
        public AssemblyValuesDataTable AssemblyValues { get; }

        public AssemblyDataSet()
        {
            DataSetName = nameof(AssemblyDataSet);
            Assembly = new AssemblyDataTable();
            AssemblyValues = new AssemblyValuesDataTable();
            Tables.Add(Assembly);
            Tables.Add(AssemblyValues);
        }

        public class AssemblyDataTable : DataTable, IEnumerable<AssemblyRow>
        {
            public AssemblyDataTable() : base("Assembly")
            {
                // With AutoIncrement and seed 1, the first row gets id 1 and the next gets 2. As
                // the primary key, the id rejects duplicates and lets Rows.Find look a row up by
                // it.
                var id = Columns.Add("AssemblyID", typeof(int));
                id.AutoIncrement = true;
                id.AutoIncrementSeed = 1;
                Columns.Add("AssemblyName", typeof(string));
                PrimaryKey = new[] { id };
            }

            public AssemblyRow AddAssemblyRow(string assemblyName)
            {
                // The cast holds only because NewRowFromBuilder is overridden to build an
                // AssemblyRow. AssemblyID is not set here, since the auto-increment column
                // supplies it.
                var row = (AssemblyRow)NewRow();
                row.AssemblyName = assemblyName;
                Rows.Add(row);
                return row;
            }

            public void RemoveAssemblyRow(AssemblyRow row) => Rows.Remove(row);

            protected override Type GetRowType() => typeof(AssemblyRow);
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new AssemblyRow(builder);
            /// <summary>
            /// The rows are copied into a list first, so a caller can remove rows while
            /// enumerating.
            /// </summary>
            public new IEnumerator<AssemblyRow> GetEnumerator() => Rows.Cast<AssemblyRow>().ToList().GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public class AssemblyValuesDataTable : DataTable, IEnumerable<AssemblyValuesRow>
        {
            public AssemblyValuesDataTable() : base("AssemblyValues")
            {
                Columns.Add("AssemblyID", typeof(int));
                Columns.Add("ValueName", typeof(string));
                // The object column takes a value of any type. A null is stored as DBNull, as the
                // row's Value property shows.
                Columns.Add("Value", typeof(object));
            }

            public AssemblyValuesRow AddAssemblyValuesRow(int assemblyID, string valueName, object value)
            {
                var row = (AssemblyValuesRow)NewRow();
                row.AssemblyID = assemblyID;
                row.ValueName = valueName;
                row.Value = value;
                Rows.Add(row);
                return row;
            }

            public void RemoveAssemblyValuesRow(AssemblyValuesRow row) => Rows.Remove(row);

            protected override Type GetRowType() => typeof(AssemblyValuesRow);
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new AssemblyValuesRow(builder);
            public new IEnumerator<AssemblyValuesRow> GetEnumerator() => Rows.Cast<AssemblyValuesRow>().ToList().GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public class AssemblyRow : DataRow
        {
            internal AssemblyRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// This has no setter because the auto-increment column assigns the id.
            /// </summary>
            public int AssemblyID => (int)this["AssemblyID"];
            public string AssemblyName { get => this["AssemblyName"] as string; set => this["AssemblyName"] = value; }
        }

        public class AssemblyValuesRow : DataRow
        {
            internal AssemblyValuesRow(DataRowBuilder builder) : base(builder) { }
            public int AssemblyID { get => (int)this["AssemblyID"]; set => this["AssemblyID"] = value; }
            public string ValueName { get => this["ValueName"] as string; set => this["ValueName"] = value; }
            /// <summary>
            /// Null is mapped to DBNull on write and DBNull back to null on read, so callers never
            /// see DBNull.
            /// </summary>
            public object Value { get => this["Value"] is DBNull ? null : this["Value"]; set => this["Value"] = value ?? DBNull.Value; }
        }
    }
}
