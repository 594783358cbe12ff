/*
 * Checks GenericTextImporter<T> by writing small text files into a per-instance temporary folder,
 * parsing them into Person or AllTypes, and comparing the results, mostly flattened to "Name:Age"
 * strings. The cases cover header skipping, separator characters, a custom line splitter and file
 * encoding. They also cover the per-item callbacks (processor with cancel, reset and filter),
 * built-in and custom converters, the three error behaviours and the column-assignment methods.
 * xUnit builds a new instance for each test, so every test gets its own folder, and Dispose
 * deletes it with its contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Xunit;

namespace GenericImporter.Tests {
    public class GenericTextImporterTests : IDisposable {

        /// <summary>
        /// Positional assignment maps the first column to Name and the second to Age, following the
        /// field declaration order.
        /// </summary>
        public class Person {
            public String Name;
            public Int32 Age;
        }

        /// <summary>
        /// The fields are declared in the same order as the columns of the data line in
        /// BuiltInConvertersFillTheListedTypes, one per converted type.
        /// </summary>
        public class AllTypes {
            public IPAddress Address;
            public String Text;
            public Char Letter;
            public Int16 Short;
            public Int32 Int;
            public Int64 Long;
            public UInt16 UShort;
            public UInt32 UInt;
            public UInt64 ULong;
            public Decimal Money;
            public Double Real;
            public DateTime Date;
            public TimeSpan Span;
            public Guid Id;
            public Boolean Flag;
        }

        readonly String _folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Each call writes a uniquely named file, UTF-8 without a byte order mark unless another
        /// encoding is given, and returns its path.
        /// </summary>
        String Write(String text, Encoding encoding = null) {
            var path = Path.Combine(_folder, Guid.NewGuid() + ".txt");
            File.WriteAllText(path, text, encoding ?? new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// Fails the test unless the parse succeeds and was not canceled.
        /// </summary>
        static List<T> Parse<T>(GenericTextImporter<T> importer, String path) where T : class {
            Assert.True(importer.ParseFile(path, out var list, out var canceled));
            Assert.False(canceled);
            return list;
        }

        /// <summary>
        /// Produces strings such as "Ann:31 Bob:42".
        /// </summary>
        static String Names(List<Person> list) {
            return String.Join(" ", list.Select(p => p.Name + ":" + p.Age));
        }

        [Fact]
        public void HeaderIsSkippedAndColumnsGoToFieldsInOrder() {
            var list = Parse(new GenericTextImporter<Person>(), Write("Name,Age\nAnn,31\nBob,42\n"));
            Assert.Equal("Ann:31 Bob:42", Names(list));
        }

        [Fact]
        public void MissingFileFailsWithLastErrorAndTheNextRunClearsIt() {
            var importer = new GenericTextImporter<Person>();
            // A missing file makes ParseFile return false and leaves an error naming the file in
            // LastError; the successful run after it resets LastError to null.
            Assert.False(importer.ParseFile(Path.Combine(_folder, "none.txt"), out var list, out var canceled));
            Assert.Contains("none.txt", importer.LastError);
            Parse(importer, Write("Name,Age\nAnn,31\n"));
            Assert.Null(importer.LastError);
        }

        [Fact]
        public void SeparatorsSplitTheLines() {
            // Either character splits a line, so "Bob|42" parses like "Bob;42".
            var several = new GenericTextImporter<Person> { SplitterChars = new[] { ';', '|' } };
            Assert.Equal("Ann:31 Bob:42", Names(Parse(several, Write("Name;Age\nAnn;31\nBob|42\n"))));
            // Tab is the only separator and there is no header, so the comma in "Ann, B." stays
            // inside the name.
            var noHeader = new GenericTextImporter<Person>('\t', false);
            Assert.Equal("Ann, B.:31", Names(Parse(noHeader, Write("Ann, B.\t31\n"))));
        }

        [Fact]
        public void LineSplitterSplitsInsteadOfSplitterChars() {
            var importer = new GenericTextImporter<Person>();
            // The handler's split replaces SplitterChars, so the default comma no longer splits
            // "Smith, Ann".
            importer.LineSplitter += line => line.Split(" = ");
            Assert.Equal("Smith, Ann:31", Names(Parse(importer, Write("Name = Age\nSmith, Ann = 31\n"))));
        }

        [Fact]
        public void FileEncodingReadsTheFile() {
            // The file is written and read as Latin-1, and the ü survives only if FileEncoding is
            // used for reading.
            var importer = new GenericTextImporter<Person> { FileEncoding = Encoding.Latin1 };
            Assert.Equal("Jürgen:50", Names(Parse(importer, Write("Name,Age\nJürgen,50\n", Encoding.Latin1))));
        }

        [Fact]
        public void ItemProcessorGetsTheItemsAndCancelStops() {
            var importer = new GenericTextImporter<Person>();
            var seen = new List<Person>();
            // Cancel is set at Bob, so Cid is never handed over. ParseFile still returns true, but
            // canceled is true and no list comes back.
            importer.ItemProcessor += (Person item, out bool cancel) => { seen.Add(item); cancel = item.Name == "Bob"; };
            Assert.True(importer.ParseFile(Write("Name,Age\nAnn,1\nBob,2\nCid,3\n"), out var list, out var canceled));
            Assert.True(canceled);
            Assert.Null(list);
            Assert.Equal("Ann:1 Bob:2", Names(seen));
        }

        [Fact]
        public void ItemResetReusesOneInstanceOtherwiseEachLineGetsItsOwn() {
            var importer = new GenericTextImporter<Person>();
            var seen = new List<Person>();
            importer.ItemProcessor += (Person item, out bool cancel) => { seen.Add(item); cancel = false; };
            var file = Write("Name,Age\nAnn,1\nBob,2\n");
            Parse(importer, file);
            Assert.NotSame(seen[0], seen[1]);

            seen.Clear();
            // Once ItemReset is hooked, one instance is reused for every line. Its ":2" state
            // shows that Name was cleared by the reset while Age kept the last line's value.
            importer.ItemReset += item => item.Name = null;
            Parse(importer, file);
            Assert.Same(seen[0], seen[1]);
            Assert.Equal(":2", Names(seen.GetRange(1, 1)));
        }

        [Fact]
        public void ItemFilterKeepsRefusedItemsOutOfTheList() {
            var importer = new GenericTextImporter<Person>();
            // Items for which the filter returns false are left out: Ann at 12 is dropped.
            importer.ItemFilter += item => item.Age >= 18;
            Assert.Equal("Bob:42", Names(Parse(importer, Write("Name,Age\nAnn,12\nBob,42\n"))));
        }

        [Fact]
        public void BuiltInConvertersFillTheListedTypes() {
            var guid = Guid.NewGuid();
            var list = Parse(new GenericTextImporter<AllTypes>(),
                Write("header\n10.0.0.1,text,x,-16,-32,-64,16,32,64,12,7,2011-09-15,01:02:03," + guid + ",true\n"));
            var item = Assert.Single(list);
            Assert.Equal(IPAddress.Parse("10.0.0.1"), item.Address);
            Assert.Equal(("text", 'x', (short)-16, -32, -64L), (item.Text, item.Letter, item.Short, item.Int, item.Long));
            Assert.Equal(((ushort)16, 32u, 64ul, 12m, 7.0), (item.UShort, item.UInt, item.ULong, item.Money, item.Real));
            Assert.Equal((new DateTime(2011, 9, 15), new TimeSpan(1, 2, 3), guid, true), (item.Date, item.Span, item.Id, item.Flag));
        }

        [Fact]
        public void ConvertHandlerWinsOverTheBuiltInParser() {
            var importer = new GenericTextImporter<Person>();
            // The handler's value is used even where Int32 parsing would fail, so "forty-two"
            // becomes 42.
            importer.ConvertInt32 += (field, value) => (field.Name == "Age" && value == "forty-two") ? 42 : -1;
            Assert.Equal("Bob:42", Names(Parse(importer, Write("Name,Age\nBob,forty-two\n"))));
        }

        [Fact]
        public void ErrorBehaviourDecidesWhatABadLineDoes() {
            // "Bob,x" is the one bad line, because x is not an Int32.
            var file = Write("Name,Age\nAnn,1\nBob,x\nCid,3\n");

            var skip = new GenericTextImporter<Person>();
            // By default a bad line is skipped and counted in RejectedLines.
            Assert.Equal("Ann:1 Cid:3", Names(Parse(skip, file)));
            Assert.Equal(1, skip.RejectedLines);
            // "Bob,2,x" has more values than fields and is rejected. "Cid" has fewer and is kept,
            // with Age left at 0.
            Assert.Equal("Ann:1 Cid:0", Names(Parse(skip, Write("Name,Age\nAnn,1\nBob,2,x\nCid\n"))));

            // StopParsing makes ParseFile return false with canceled true, and LastError quotes
            // the bad line.
            var stop = new GenericTextImporter<Person> { ErrorBehaviour = GenericTextImporter<Person>.EnErrorBehaviour.StopParsing };
            Assert.False(stop.ParseFile(file, out var list, out var canceled));
            Assert.True(canceled);
            Assert.Contains("Bob,x", stop.LastError);

            // Ignore keeps the bad line's item, with the unparsed Age left at 0.
            var ignore = new GenericTextImporter<Person> { ErrorBehaviour = GenericTextImporter<Person>.EnErrorBehaviour.Ignore };
            Assert.Equal("Ann:1 Bob:0 Cid:3", Names(Parse(ignore, file)));
        }

        [Fact]
        public void MatchingColumnNamesAssignsByTheHeader() {
            // Header names match the field names, so reversed columns still reach the right
            // fields.
            var importer = new GenericTextImporter<Person> { ColumnAssignMethod = GenericTextImporter<Person>.EnCsvImportColumnAssignMethod.MatchingColumnNames };
            Assert.Equal("Ann:31 Bob:42", Names(Parse(importer, Write("Age,Name\n31,Ann\n42,Bob\n"))));
        }

        [Fact]
        public void ColumnNameMapAssignsToTheMappedFields() {
            // The map's keys are header names and its values are field names.
            var importer = new GenericTextImporter<Person> {
                ColumnAssignMethod = GenericTextImporter<Person>.EnCsvImportColumnAssignMethod.ColumnNameMap,
                ColumnNameMap = new Dictionary<String, String> { { "Years", "Age" }, { "Who", "Name" } }
            };
            Assert.Equal("Ann:31 Bob:42", Names(Parse(importer, Write("Years,Who\n31,Ann\n42,Bob\n"))));
        }

        [Fact]
        public void AColumnThatNamesNoFieldRejectsItsValuesLine() {
            var importer = new GenericTextImporter<Person> { ColumnAssignMethod = GenericTextImporter<Person>.EnCsvImportColumnAssignMethod.MatchingColumnNames };
            // Town names no field of Person. Bob's line, whose third value would go to that
            // column, is rejected, while Ann's two-value line is kept, so RejectedLines is 1.
            Assert.Equal("Ann:31", Names(Parse(importer, Write("Name,Age,Town\nAnn,31\nBob,42,Oslo\n"))));
            Assert.Equal(1, importer.RejectedLines);
        }
    }
}
