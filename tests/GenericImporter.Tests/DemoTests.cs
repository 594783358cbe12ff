/*
 * Runs the demo importer in two ways. First it parses the bundled list with
 * GenericTextImporter<ImportDemo> and checks the typed items, then parses again with ItemProcessor
 * and ConvertDouble hooked to see the converter's result land in the items. Second it invokes the
 * demo's entry point inside an empty temporary working directory with console output captured, and
 * checks that a failed parse is reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DemoImporter;
using Xunit;

namespace GenericImporter.Tests {
    public class DemoTests {

        /// <summary>
        /// The list file is read from a TestData folder beside the test assembly, not from the
        /// source tree.
        /// </summary>
        static readonly String ListFile = Path.Combine(AppContext.BaseDirectory, "TestData", "list01.txt");

        [Fact]
        public void DemoListParsesAndConvertDoubleScalesTheSalaries() {
            // With HasColumnNames off, the first line is data too, which is why three items come
            // back.
            var importer = new GenericTextImporter<ImportDemo> { HasColumnNames = false };
            Assert.True(importer.ParseFile(ListFile, out var list, out var canceled));
            Assert.Equal(3, list.Count);
            Assert.Equal(new[] { "Ada Lovelace", "Alan Turing", "Grace Hopper" }, list.Select(i => i.EmployeeName));
            Assert.Equal(new[] { new DateTime(2011, 9, 15), new DateTime(2014, 3, 1), new DateTime(2018, 11, 30) }, list.Select(i => i.HiredSince));
            Assert.Equal(new[] { 4200.0, 3900.0, 5100.0 }, list.Select(i => i.Salary));

            var processed = new List<ImportDemo>();
            var fields = new List<String>();
            importer.ItemProcessor += (ImportDemo item, out bool cancel) => { processed.Add(item); cancel = false; };
            // The handler replaces parsing of each double value: 4200 * 2.5 = 10500, 3900 * 2.5 =
            // 9750 and 5100 * 2.5 = 12750. The recorded field names show it was called once per
            // line, for Salary only.
            importer.ConvertDouble += (field, value) => { fields.Add(field.Name); return double.Parse(value) * 2.5; };
            Assert.True(importer.ParseFile(ListFile, out list, out canceled));
            Assert.Equal(new[] { 10500.0, 9750.0, 12750.0 }, processed.Select(i => i.Salary));
            Assert.Equal(new[] { "Salary", "Salary", "Salary" }, fields);
        }

        [Fact]
        public void DemoReportsAMissingFile() {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var directory = Directory.GetCurrentDirectory();
            var output = Console.Out;
            var written = new StringWriter();
            try {
                // The working directory and Console.Out are process-wide, so both are swapped
                // before the entry point runs with an empty argument array and restored in
                // finally.
                Directory.SetCurrentDirectory(folder);
                Console.SetOut(written);
                typeof(ImportDemo).Assembly.EntryPoint.Invoke(null, new object[] { new String[0] });
            } finally {
                Console.SetOut(output);
                Directory.SetCurrentDirectory(directory);
                // The non-recursive delete expects the demo to have left the temporary folder
                // empty.
                Directory.Delete(folder);
            }
            Assert.Contains("Parser failed - maybe missing file?", written.ToString());
        }
    }
}
