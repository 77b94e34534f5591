// Plain stand-in for the host's datasource framework (CloudCTI.Datasource2), which no registry
// serves: only what the plug-in calls, and one Import method that runs a datasource as the host does.
using System;
using System.Collections.Generic;

namespace CloudCTI.Datasource2
{
    public enum TDatasourceLogLevelEnum { DEBUG, ERROR }

    public enum TDatasourceFieldTypeEnum { Key, DisplayName, Tel, PopUpUri }

    /// <summary>
    /// One contact field; its place in the fields gives the column of each row.
    /// </summary>
    public class TDatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public TDatasourceFieldTypeEnum FieldType { get; set; }
    }

    /// <summary>
    /// Base of a datasource; the host calls Import and hears the log lines through LogEvent.
    /// </summary>
    public abstract class TDatasourceBase
    {
        public event Action<TDatasourceLogLevelEnum, string> LogEvent;

        public List<TDatasourceField> Fields { get; } = new List<TDatasourceField>();

        public bool Failed { get; protected set; }

        /// <summary>
        /// Runs an import as the host does: settings, fields, total, then batches of rows until
        /// AddDatasourceRows returns false.
        /// </summary>
        public List<string[]> Import(string aJsonDatasourceSettings, int aRequestSize, out int? aTotal)
        {
            this.InitializeDatasource(aJsonDatasourceSettings, true);
            this.CreateDatasourceFields();
            aTotal = this.GetTotal();

            var rows = new List<string[]>();
            var index = 0;
            bool more;
            do
            {
                var list = new List<string[]>();
                more = this.AddDatasourceRows(ref index, aRequestSize, aTotal, list);
                rows.AddRange(list);
            } while (more);

            return rows;
        }

        protected virtual void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport) { }

        protected abstract void CreateDatasourceFields();

        protected abstract int? GetTotal();

        protected abstract bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList);

        protected void AddDatasourceField(TDatasourceField aField) => this.Fields.Add(aField);

        protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, string aMessage) => this.LogEvent?.Invoke(aLevel, aMessage);
    }
}
