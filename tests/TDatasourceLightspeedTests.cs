/*
 * Tests the Lightspeed datasource end to end by running the base class's Import against a local
 * customers API started by TLightspeedApi.Start on a free loopback port. Each test builds the
 * settings JSON itself, so only the secret and the port change between cases. The listener is
 * stopped after each import. The tests then compare the fields, the total, the rows and Failed
 * with what the served customers should give.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using LightspeedApi;
using RUCS2017DatasourceLightspeed;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the datasource through the framework stand-in's Import against the API stand-in, in-process.
    /// </summary>
    public class TDatasourceLightspeedTests
    {
        private static int FreePort()
        {
            // Binding port 0 lets the system pick an unused port. Stopping the listener leaves
            // that port free for the API, or for nothing at all in the unreachable test.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        /// <summary>
        /// The key is always "key" and the request size 100. The API accepts only key "key" with
        /// secret "secret", so any other aSecret is answered with 401.
        /// </summary>
        private static List<string[]> Import(TDatasourceLightspeed aDatasource, int aPort, string aSecret, out int? aTotal) =>
            aDatasource.Import($"{{\"ApiKey\":\"key\",\"ApiSecret\":\"{aSecret}\",\"Language\":\"nl\",\"Cluster\":\"eu\",\"BaseUrl\":\"http://127.0.0.1:{aPort}/\"}}", 100, out aTotal);

        private static List<string[]> ImportFromApi(TDatasourceLightspeed aDatasource, string aCustomersJson, string aSecret, out int? aTotal)
        {
            var port = FreePort();
            var api = TLightspeedApi.Start(port, "key", "secret", aCustomersJson);
            try
            {
                return Import(aDatasource, port, aSecret, out aTotal);
            }
            finally
            {
                // Runs even when Import throws, so no listener outlives its test.
                api.Stop();
            }
        }

        [Fact]
        public void ImportGivesFieldsTotalAndOneRowPerCustomerWithIdAndNumber()
        {
            var customers = @"[
                {""id"": 1, ""firstname"": ""F1"", ""lastname"": ""L1"", ""phone"": ""0101"", ""mobile"": """"},
                {""id"": 2, ""firstname"": ""F2"", ""middlename"": ""M2"", ""lastname"": ""L2"", ""phone"": """", ""mobile"": ""0602""},
                {""id"": 3, ""firstname"": ""F3"", ""lastname"": ""L3"", ""phone"": """", ""mobile"": """"},
                {""firstname"": ""F4"", ""lastname"": ""L4"", ""phone"": ""0104""}]";
            var datasource = new TDatasourceLightspeed();

            var rows = ImportFromApi(datasource, customers, "secret", out var total);

            Assert.Equal(new[] { "Identifier", "DisplayName", "PhoneNumber", "Mobile", "PopUpUri" }, datasource.Fields.Select(f => f.FieldLabel));
            // The total is 4, counted from all four customers, but only 2 rows are expected.
            // Customer 3 has no number and customer 4 has no id, and the test expects both to be
            // left out.
            Assert.Equal(4, total);
            Assert.False(datasource.Failed);
            Assert.Equal(2, rows.Count);
            Assert.Equal(new[] { "1", "F1 L1", "0101", "", "https://us.lightspeedapp.com/?name=customer.views.customer&form_name=view&id=1&tab=details" }, rows[0]);
            Assert.Equal(new[] { "2", "F2 M2 L2", "", "0602" }, rows[1].Take(4));
        }

        [Fact]
        public void ImportReadsEveryCustomerOnceAcrossPagesAndBatches()
        {
            // The 300 customers need several 100-row batches and more than one API page. The
            // assertion fails if any id is skipped, repeated or out of order.
            var customers = "[" + string.Join(",", Enumerable.Range(1, 300).Select(i => $"{{\"id\": {i}, \"phone\": \"{i}\"}}")) + "]";

            var rows = ImportFromApi(new TDatasourceLightspeed(), customers, "secret", out _);

            Assert.Equal(Enumerable.Range(1, 300).Select(i => i.ToString()), rows.Select(r => r[0]));
        }

        [Fact]
        public void EmptySettingsAreRefused()
        {
            // The empty settings string is expected to throw, not to set Failed.
            Assert.Throws<ArgumentException>(() => new TDatasourceLightspeed().Import("", 100, out _));
        }

        [Fact]
        public void RefusedAuthorizationOrUnreachableServerFailsTheImport()
        {
            var refused = new TDatasourceLightspeed();
            var refusedRows = ImportFromApi(refused, "[{\"id\": 1, \"phone\": \"1\"}]", "wrong", out var refusedTotal);
            var unreachable = new TDatasourceLightspeed();
            // A fresh free port has no listener, so the connection itself fails.
            var unreachableRows = Import(unreachable, FreePort(), "secret", out var unreachableTotal);

            Assert.True(refused.Failed);
            Assert.Empty(refusedRows);
            Assert.Null(refusedTotal);
            Assert.True(unreachable.Failed);
            Assert.Empty(unreachableRows);
            Assert.Null(unreachableTotal);
        }
    }
}
