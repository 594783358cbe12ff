/*
 * Runs one GenericTextImporter three times over the same test file to show its modes: first the
 * parsed rows come back as a list, then a per-item callback is attached, then a custom double
 * conversion is added as well. Handlers are added with += and never removed, so the third run uses
 * both callbacks. HasColumnNames is set once to false and stays that way for every run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GenericImporter;

namespace DemoImporter
{
    class Program
    {
        static void Main(string[] args)
        {
            GenericTextImporter<ImportDemo> importer = new GenericTextImporter<ImportDemo>();

            //
            // 1. Parsing ... result as list
            //
            List<ImportDemo> itemList;
            bool hasBeenCanceled;

            Console.WriteLine("1. Parsing ... result should be a list of objects");
            importer.HasColumnNames = false;
            // The relative path is resolved against the process working directory, so the file is
            // found only when the program starts three folders below the one containing TestData.
            bool success = importer.ParseFile(@"../../../TestData/list01.txt", out itemList, out hasBeenCanceled);
            if (!success)
            {
                Console.WriteLine("Parser failed - maybe missing file?");
            }
            else
            {
                Console.WriteLine(String.Format("  => finished, list contains {0} elements", itemList.Count));
                Console.WriteLine();

                //
                // 2. Parsing ... result as item favoring
                //

                Console.WriteLine("2. Parsing ... processing single items");
                importer.ItemProcessor += new GenericTextImporter<ImportDemo>.ItemProcessorDelegate(ImporterItemProcessor);
                // itemList must still be passed because ParseFile takes it as an out argument.
                success = importer.ParseFile(@"../../../TestData/list01.txt", out itemList, out hasBeenCanceled);
                if (!success)
                {
                    Console.WriteLine("Parser failed - maybe missing file?");
                }
                else
                {
                    Console.WriteLine("  => finished (single item processing)");
                    Console.WriteLine();

                    //
                    // 3. Parsing ... supplemental type conversion
                    //
                    Console.WriteLine("3. Parsing ... processing single items, but with extra conversion for double");

                    // This is registered alongside the item processor from step 2 rather than
                    // replacing it.
                    importer.ConvertDouble += new GenericTextImporter<ImportDemo>.ConvertDoubleDelegate(ImporterConvertDouble);
                    success = importer.ParseFile(@"../../../TestData/list01.txt", out itemList, out hasBeenCanceled);
                    Console.WriteLine("  => finished (single item processing with extra type conversion)");
                    Console.WriteLine();

                    Console.WriteLine("Press any key to terminate program");
                    Console.ReadKey();
                }
            }
        }

        /// <summary>
        /// double.Parse uses the current culture, so "1000" gives 1000 * 2.5 = 2500, while
        /// malformed text throws FormatException.
        /// </summary>
        private static double ImporterConvertDouble(FieldInfo fieldInfo, string value)
        {
            // for demonstration purposes only, a conversion with various methods would be done here ...
            Console.WriteLine(" -> field = " + fieldInfo.Name);
            return double.Parse(value) * 2.5;
        }

        private static void ImporterItemProcessor(ImportDemo item, out bool cancel)
        {
            Console.WriteLine(String.Format(" -> item {0} with a salary of {1}", item.EmployeeName, item.Salary));
            // As an out parameter, cancel has to be assigned before returning, and false requests
            // no cancellation.
            cancel = false;
        }
    }
}
