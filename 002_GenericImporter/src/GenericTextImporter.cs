using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace GenericImporter {
    public class GenericTextImporter<T> where T : class {

        private delegate bool AssignValueDelegate(string[] values, T item);

        public const Char DEFAULT_SEPARATOR_CHAR = ',';

        #region DELEGATES for item processing

        /// <summary>
        /// Delegate for user to handle read string into array. Default for regular CSV imports is line.Split(SplitterChars); 
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public delegate String[] LineSplitterDelegate(String line);

        /// <summary>
        /// Use this to run the imported item through any intermediate processing
        /// </summary>
        /// <param name="item"></param>
        /// <param name="cancel"></param>
        public delegate void ItemProcessorDelegate(T item, out bool cancel);

        /// <summary>
        /// Use this to reset the item after it has been processed so it can be used again. If none is provided, the processor will create a new one for you automatically.
        /// </summary>
        /// <param name="item"></param>
        public delegate void ItemProcessorResetDelegate(T item);

        /// <summary>
        /// Checks the item just readin. Returns true when valid, false when the line is rejected
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public delegate bool ItemFilterDelegate(T item);

        /// <summary>
        /// Delegate for natural user processing of text data row
        /// </summary>
        /// <param name="fieldInfo"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public delegate IPAddress ConvertIPAddressDelegate(FieldInfo fieldInfo, String value);

        /// <summary>
        /// Delegate for natural user processing of text data row
        /// </summary>
        /// <param name="fieldInfo"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public delegate string ConvertStringDelegate(FieldInfo fieldInfo, String value);

        /// <summary>
        /// Delegate for natural user processing of text data row
        /// </summary>
        /// <param name="fieldInfo"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public delegate char ConvertCharDelegate(FieldInfo fieldInfo, String value);

        /// <summary>
        /// Delegate for natural user processing of text data row
        /// </summary>
        /// <param name="fieldInfo"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public delegate short ConvertInt16Delegate(FieldInfo fieldInfo, String value);

        /// <summary>
        /// Delegate for natural user processing of text data row
        /// </summary>
        /// <param name="fieldInfo"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public delegate int ConvertInt32Delegate(FieldInfo fieldInfo, String value);

        /// <summary>
        /// Delegate for natural user processing of text data row
        /// </summary>
        /// <param name="fieldInfo"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public delegate long ConvertInt64Delegate(FieldInfo fieldInfo, String value);

        /// <summary>
        /// Delegate for natural user processing of text data row
        /// </summary>
        /// <param name="fieldInfo"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public delegate ushort ConvertUInt16Delegate(FieldInfo fieldInfo, String value);

        /// <summary>
        /// Delegate for natural user processing of text data row
        /// </summary>
        /// <param name="fieldInfo"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public delegate uint ConvertUInt32Delegate(FieldInfo fieldInfo, String value);

        /// <summary>
        /// Delegate for natural user processing of text data row
        /// </summary>
        /// <param name="fieldInfo"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public delegate ulong ConvertUInt64Delegate(FieldInfo fieldInfo, String value);

        /// <summary>
        /// Delegate for natural user processing of text data row
        /// </summary>
        /// <param name="fieldInfo"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public delegate decimal ConvertDecimalDelegate(FieldInfo fieldInfo, String value);

        /// <summary>
        /// Delegate for natural user processing of text data row
        /// </summary>
        /// <param name="fieldInfo"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public delegate double ConvertDoubleDelegate(FieldInfo fieldInfo, String value);

        /// <summary>
        /// Delegate for natural user processing of text data row
        /// </summary>
        /// <param name="fieldInfo"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public delegate DateTime ConvertDateTimeDelegate(FieldInfo fieldInfo, String value);

        /// <summary>
        /// Delegate for natural user processing of text data row
        /// </summary>
        /// <param name="fieldInfo"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public delegate TimeSpan ConvertTimeSpanDelegate(FieldInfo fieldInfo, String value);

        /// <summary>
        /// Delegate for natural user processing of text data row
        /// </summary>
        /// <param name="fieldInfo"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public delegate Guid ConvertGuidDelegate(FieldInfo fieldInfo, String value);

        /// <summary>
        /// Delegate for natural user processing of text data row
        /// </summary>
        /// <param name="fieldInfo"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public delegate bool ConvertBooleanDelegate(FieldInfo fieldInfo, String value);

        #endregion

        /// <summary>
        /// Returns the first element of the array. Use SplitterChars to get all, if more than one is used.
        /// </summary>
        public Char SeparatorChar {
            // Returns the first separator only; throws if SplitterChars was set to an empty array.
            get { return _splitterChars[0]; }
            set { _splitterChars = new char[] { value }; }
        }

        /// <summary>
        /// Set amd/or use this to process all splitter chars. Not effective if LineSplitter is used
        /// </summary>
        public Char[] SplitterChars {
            get { return _splitterChars; }
            // The array is kept by reference, so changes the caller makes to it afterwards affect
            // splitting.
            set { _splitterChars = value; }
        }

        /// <summary>
        /// The first line of the CSV file holds column names and is skipped.
        /// </summary>
        public bool HasColumnNames {
            get { return _hasColumnNames; }
            set { _hasColumnNames = value; }
        }

        /// <summary>
        /// CSV-file Encoding. Default is System.Text.Encoding.Default
        /// </summary>
        public Encoding FileEncoding {
            get { return _fileEncoding; }
            set { _fileEncoding = value; }
        }

        public enum EnCsvImportColumnAssignMethod {
            /// <summary>
            /// Assigns the fields in the order in which they were defined in the data class.
            /// </summary>
            FieldSequenceDefinesOrder,

            MatchingColumnNames,

            ColumnNameMap
        }

        /// <summary>
        /// Assign method for csv (text-) values to data fields. Default is according to field sequence (FieldSequenceDefinesOrder).
        /// </summary>
        public EnCsvImportColumnAssignMethod ColumnAssignMethod {
            get { return _columnAssignMethod; }
            set {
                _columnAssignMethod = value;

            }
        }

        public enum EnErrorBehaviour {
            /// <summary>
            /// Ignores data exceptions silently
            /// </summary>
            Ignore,

            /// <summary>
            /// Stops parsing whenever an exception occurs
            /// </summary>
            StopParsing,

            /// <summary>
            /// Skips the element, but continues parsing the file
            /// </summary>
            SkipElement
        }

        /// <summary>
        /// Determines what the importer should do when there is an error in the data (e.g.: wrong data format). Default is SkipElement
        /// </summary>
        public EnErrorBehaviour ErrorBehaviour {
            get { return _errorBehaviour; }
            set { _errorBehaviour = value; }
        }

        /// <summary>
        /// Maps the column names of the header to field names of the data class. Used when ColumnAssignMethod is ColumnNameMap.
        /// </summary>
        public Dictionary<String, String> ColumnNameMap { get; set; }

        /// <summary>
        /// Number of rejected elements in the last run. Reset before a file import.
        /// </summary>
        public int RejectedLines { get; private set; }

        /// <summary>
        /// Error text from the last run.
        /// </summary>
        public String LastError { get; private set; }

        #region private declarations

        /// <summary>
        /// Field order follows reflection order, which FieldSequenceDefinesOrder relies on to map
        /// column i to field i; private and public instance fields are both included, properties
        /// are not.
        /// </summary>
        readonly FieldInfo[] _fieldInfo = typeof(T).GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

        // Char arrays will be splitter
        char[] _splitterChars = new char[] { DEFAULT_SEPARATOR_CHAR };

        // Are in the first row of file the column names?
        bool _hasColumnNames = true;

        //Encoding of CSV file
        Encoding _fileEncoding = Encoding.Default;

        //Method for assigning auf field values to data structure
        EnCsvImportColumnAssignMethod _columnAssignMethod = EnCsvImportColumnAssignMethod.FieldSequenceDefinesOrder;

        //What does the Importer if errors occur while parsing a file? Default: Elements with reference problems are skipped
        EnErrorBehaviour _errorBehaviour = EnErrorBehaviour.SkipElement;

        // Field of each header column for the assignment by column names; null where a column has none
        FieldInfo[] _columnFields;

        #endregion

        public GenericTextImporter() {
        }

        public GenericTextImporter(char separatorChar) : this() {
            _splitterChars = new char[] { separatorChar };
        }

        public GenericTextImporter(char separator, bool hasColumnNames) : this(separator) {
            _hasColumnNames = hasColumnNames;
        }

        #region Events

        private event AssignValueDelegate _assign;

        /// <summary>
        /// Event handler for splitting a line into its values. If none is registered, the line is split by SplitterChars.
        /// </summary>
        public event LineSplitterDelegate LineSplitter;

        /// <summary>
        /// Event handler for item processing.
        /// </summary>
        public event ItemProcessorDelegate ItemProcessor;

        /// <summary>
        /// Event handler for item reset. If registered, the item is reset and used again after processing; otherwise a new object is created.
        /// </summary>
        public event ItemProcessorResetDelegate ItemReset;

        /// <summary>
        /// Event handler for item filtering. Items for which it returns false are not added to the list.
        /// </summary>
        public event ItemFilterDelegate ItemFilter;

        /// <summary>
        /// Event handler for IPAdress conversion of the delivered input field. If there is an event handler registered, it is called in priority over the internal converter.
        /// </summary>
        public event ConvertIPAddressDelegate ConvertIPAddress;

        /// <summary>
        /// Event handler for string conversion of the delivered input field. If there is an event handler registered, it is called in priority over the internal converter.
        /// Using additioinal converters has the advantage that you don't have to deal with the more complex nature of row data strings, but only convert single text fields
        /// </summary>
        public event ConvertStringDelegate ConvertString;

        /// <summary>
        /// Event handler for char conversion of the delivered input field. If there is an event handler registered, it is called in priority over the internal converter.
        /// Using additioinal converters has the advantage that you don't have to deal with the more complex nature of row data strings, but only convert single text fields
        /// </summary>
        public event ConvertCharDelegate ConvertChar;

        /// <summary>
        /// Event handler for Int16 conversion of the delivered input field. If there is an event handler registered, it is called in priority over the internal converter.
        /// Using additioinal converters has the advantage that you don't have to deal with the more complex nature of row data strings, but only convert single text fields
        /// </summary>
        public event ConvertInt16Delegate ConvertInt16;

        /// <summary>
        /// Event handler for int conversion of the delivered input field. If there is an event handler registered, it is called in priority over the internal converter.
        /// Using additioinal converters has the advantage that you don't have to deal with the more complex nature of row data strings, but only convert single text fields
        /// </summary>
        public event ConvertInt32Delegate ConvertInt32;

        /// <summary>
        /// Event handler for Int64 conversion of the delivered input field. If there is an event handler registered, it is called in priority over the internal converter.
        /// Using additioinal converters has the advantage that you don't have to deal with the more complex nature of row data strings, but only convert single text fields
        /// </summary>
        public event ConvertInt64Delegate ConvertInt64;

        /// <summary>
        /// Event handler for UInt16 conversion of the delivered input field. If there is an event handler registered, it is called in priority over the internal converter.
        /// Using additioinal converters has the advantage that you don't have to deal with the more complex nature of row data strings, but only convert single text fields
        /// </summary>
        public event ConvertUInt16Delegate ConvertUInt16;

        /// <summary>
        /// Event handler for UInt32 conversion of the delivered input field. If there is an event handler registered, it is called in priority over the internal converter.
        /// Using additioinal converters has the advantage that you don't have to deal with the more complex nature of row data strings, but only convert single text fields
        /// </summary>
        public event ConvertUInt32Delegate ConvertUInt32;

        /// <summary>
        /// Event handler for UInt64 conversion of the delivered input field. If there is an event handler registered, it is called in priority over the internal converter.
        /// Using additioinal converters has the advantage that you don't have to deal with the more complex nature of row data strings, but only convert single text fields
        /// </summary>
        public event ConvertUInt64Delegate ConvertUInt64;

        /// <summary>
        /// Event handler for decimal conversion of the delivered input field. If there is an event handler registered, it is called in priority over the internal converter.
        /// Using additioinal converters has the advantage that you don't have to deal with the more complex nature of row data strings, but only convert single text fields
        /// </summary>
        public event ConvertDecimalDelegate ConvertDecimal;

        /// <summary>
        /// Event handler for double conversion of the delivered input field. If there is an event handler registered, it is called in priority over the internal converter.
        /// Using additioinal converters has the advantage that you don't have to deal with the more complex nature of row data strings, but only convert single text fields
        /// </summary>
        public event ConvertDoubleDelegate ConvertDouble;

        /// <summary>
        /// Event handler for DateTime conversion of the delivered input field. If there is an event handler registered, it is called in priority over the internal converter.
        /// Using additioinal converters has the advantage that you don't have to deal with the more complex nature of row data strings, but only convert single text fields
        /// </summary>
        public event ConvertDateTimeDelegate ConvertDateTime;

        /// <summary>
        /// Event handler for TimeSpan conversion of the delivered input field. If there is an event handler registered, it is called in priority over the internal converter.
        /// Using additioinal converters has the advantage that you don't have to deal with the more complex nature of row data strings, but only convert single text fields
        /// </summary>
        public event ConvertTimeSpanDelegate ConvertTimeSpan;

        /// <summary>
        /// Event handler for Guid conversion of the delivered input field. If there is an event handler registered, it is called in priority over the internal converter.
        /// Using additioinal converters has the advantage that you don't have to deal with the more complex nature of row data strings, but only convert single text fields
        /// </summary>
        public event ConvertGuidDelegate ConvertGuid;

        /// <summary>
        /// Event handler for bool conversion of the delivered input field. If there is an event handler registered, it is called in priority over the internal converter.
        /// Using additioinal converters has the advantage that you don't have to deal with the more complex nature of row data strings, but only convert single text fields
        /// </summary>
        public event ConvertBooleanDelegate ConvertBoolean;

        #endregion

        /// <summary>
        /// Finally we come to the fun part: parsing the file. Handover the filename and some optional arguments in order to parse the text
        /// file and store the resulting objects in the list.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="dataList"></param>
        /// <param name="hasBeenCanceled"></param>
        /// <returns></returns>
        public bool ParseFile(String fileName, out List<T> dataList, out Boolean hasBeenCanceled) {

            // No list is created when an ItemProcessor is registered, so callers get null in that
            // case and must not add to or count it.
            dataList = (ItemProcessor == null) ? new List<T>() : null;
            hasBeenCanceled = false;

            RejectedLines = 0;
            LastError = null;

            if(!File.Exists(fileName)) {
                LastError = "File not found: " + fileName;
                return false;
            }

            using(var reader = new StreamReader(fileName, _fileEncoding)) {

                // in case the CSV file contains columns names, we read them for the assignment by column names.
                String[] columnNames = new String[0];
                String header = _hasColumnNames ? reader.ReadLine() : null;
                if(header != null) {
                    columnNames = (LineSplitter == null) ? header.Split(_splitterChars) : LineSplitter(header);
                }

                // The assign method is chosen once per file; changing ColumnAssignMethod during a
                // parse has no effect until the next ParseFile call.
                switch(_columnAssignMethod) {
                case EnCsvImportColumnAssignMethod.FieldSequenceDefinesOrder:
                    _assign = null; //remove all assign methods if any was preset.
                    _assign += AssignColumnValuesAnonymous;
                    break;

                // Each column goes to the field of its own name, or to the field that ColumnNameMap
                // names for it.
                case EnCsvImportColumnAssignMethod.ColumnNameMap:
                case EnCsvImportColumnAssignMethod.MatchingColumnNames:
                    _assign = null; //remove all assign methods if any was preset.
                    _columnFields = new FieldInfo[columnNames.Length];
                    for(int i = 0; i < columnNames.Length; i++) {
                        String fieldName = columnNames[i];
                        if(_columnAssignMethod == EnCsvImportColumnAssignMethod.ColumnNameMap && (ColumnNameMap == null || !ColumnNameMap.TryGetValue(fieldName, out fieldName)))
                            fieldName = null;
                        _columnFields[i] = Array.Find(_fieldInfo, field => field.Name == fieldName);
                    }
                    _assign += AssignColumnValuesMatchingNames;
                    break;
                }

                string line;
                // Declared outside the loop so the same instance can survive across lines when
                // ItemReset is registered.
                T item = null;
                // now read through the file
                while((line = reader.ReadLine()) != null) {

                    //using the callback for line splitting, if provided
                    var values = (LineSplitter == null) ? line.Split(_splitterChars) : LineSplitter(line);

                    //check if an assign method is available
                    if(_assign == null)
                        continue; //ignore this step

                    // Instantiate the object.
                    if(item == null) {
                        // Requires T to have a public parameterless constructor; otherwise this
                        // throws and the exception leaves ParseFile unhandled.
                        item = Activator.CreateInstance<T>();
                    }

                    // Assign the extracted values to the object properites.
                    if(!_assign(values, item)) {
                        // Under StopParsing the error is reported through the return value,
                        // hasBeenCanceled and LastError.
                        switch(_errorBehaviour) {
                        case EnErrorBehaviour.Ignore:
                            break;
                        case EnErrorBehaviour.StopParsing:
                            hasBeenCanceled = true;
                            LastError = "Line could not be assigned: " + line;
                            return false;
                        case EnErrorBehaviour.SkipElement:
                            // RejectedLines counts only lines rejected here under SkipElement;
                            // filtered items and ignored errors are not counted. The partly filled
                            // item is dropped, so the next line starts from a new one.
                            RejectedLines += 1;
                            item = null;
                            continue;
                        }
                    }

                    // Buid an User list with the combined data or pass over item for further processing. 
                    if(ItemProcessor == null) {
                        // The filter is only consulted when building the list; with an
                        // ItemProcessor every successfully assigned item reaches the processor
                        // unfiltered.
                        if((ItemFilter == null) || ItemFilter(item))
                            dataList.Add(item);
                        // A new instance is needed for each line because the list holds a
                        // reference to this one.
                        item = null;
                    } else {
                        // The processor may set cancel to stop the import early; that path returns
                        // true, unlike StopParsing, so the two cases are told apart by the return
                        // value.
                        ItemProcessor(item, out hasBeenCanceled);
                        if(hasBeenCanceled)
                            return true;
                        // After a reset the same object is handed to the processor again on the
                        // next line, so the processor must not keep a reference to it expecting it
                        // to stay unchanged.
                        if(ItemReset != null)
                            ItemReset(item);
                        else {
                            item = null;
                        }
                    }
                }
                // close the reade
                reader.Close();
            }

            return true;
        }

        /// <summary>
        /// method handover to _assign
        /// </summary>
        /// <param name="aValues"></param>
        /// <param name="aItem"></param>
        /// <returns></returns>
        private bool AssignColumnValuesAnonymous(String[] aValues, T aItem) {
            //default assignment method
            bool success = true;

            // An empty line still splits into one empty value, so it is assigned to the first
            // field and usually fails to parse for numeric types.
            for(int i = 0; i < aValues.Length; i++) {
                // A line with more values than the data class has fields fails here, because index
                // i has no matching field; a line with fewer values succeeds and leaves the
                // remaining fields at whatever the item already holds.
                success = i < _fieldInfo.Length && AssignFieldValue(_fieldInfo[i], aValues[i], aItem);
                if(!success) {
                    break;
                }
            }
            return success;
        }

        /// <summary>
        /// method handover to _assign
        /// </summary>
        /// <param name="aValues"></param>
        /// <param name="aItem"></param>
        /// <returns></returns>
        private bool AssignColumnValuesMatchingNames(String[] aValues, T aItem) {
            // A value whose column names no field fails the line, as a surplus value does in field order.
            for(int i = 0; i < aValues.Length; i++) {
                if(i >= _columnFields.Length || _columnFields[i] == null || !AssignFieldValue(_columnFields[i], aValues[i], aItem))
                    return false;
            }
            return true;
        }

        private bool AssignFieldValue(FieldInfo fieldInfo, String value, T item) {

            try {
                // Only the listed full type names are handled; a field of any other type is left
                // untouched and still counts as success.
                switch(fieldInfo.FieldType.FullName) {
                case "System.Net.IPAddress":
                    fieldInfo.SetValue(item, (ConvertIPAddress != null) ? ConvertIPAddress(fieldInfo, value) : IPAddress.Parse(value));
                    break;

                case "System.String":
                    fieldInfo.SetValue(item, (ConvertString != null) ? ConvertString(fieldInfo, value) : value);
                    break;

                case "System.Char":
                    // An empty value throws IndexOutOfRangeException here, which the catch below
                    // turns into a failure under SkipElement or StopParsing.
                    fieldInfo.SetValue(item, (ConvertChar != null) ? ConvertChar(fieldInfo, value) : value[0]);
                    break;

                case "System.Int16":
                    // The built-in parsers use the current culture, so decimal separators and date
                    // formats depend on the machine running the import.
                    fieldInfo.SetValue(item, (ConvertInt16 != null) ? ConvertInt16(fieldInfo, value) : Int16.Parse(value));
                    break;

                case "System.Int32":
                    fieldInfo.SetValue(item, (ConvertInt32 != null) ? ConvertInt32(fieldInfo, value) : Int32.Parse(value));
                    break;

                case "System.Int64":
                    fieldInfo.SetValue(item, (ConvertInt64 != null) ? ConvertInt64(fieldInfo, value) : Int64.Parse(value));
                    break;

                case "System.UInt16":
                    fieldInfo.SetValue(item, (ConvertUInt16 != null) ? ConvertUInt16(fieldInfo, value) : UInt16.Parse(value));
                    break;

                case "System.UInt32":
                    fieldInfo.SetValue(item, (ConvertUInt32 != null) ? ConvertUInt32(fieldInfo, value) : UInt32.Parse(value));
                    break;

                case "System.UInt64":
                    fieldInfo.SetValue(item, (ConvertUInt64 != null) ? ConvertUInt64(fieldInfo, value) : UInt64.Parse(value));
                    break;

                case "System.Decimal":
                    fieldInfo.SetValue(item, (ConvertDecimal != null) ? ConvertDecimal(fieldInfo, value) : decimal.Parse(value));
                    break;

                case "System.Double":
                    fieldInfo.SetValue(item, (ConvertDouble != null) ? ConvertDouble(fieldInfo, value) : Double.Parse(value));
                    break;

                case "System.DateTime":
                    fieldInfo.SetValue(item, (ConvertDateTime != null) ? ConvertDateTime(fieldInfo, value) : DateTime.Parse(value));
                    break;

                case "System.TimeSpan":
                    fieldInfo.SetValue(item, (ConvertTimeSpan != null) ? ConvertTimeSpan(fieldInfo, value) : TimeSpan.Parse(value));
                    break;

                case "System.Guid":
                    fieldInfo.SetValue(item, (ConvertGuid != null) ? ConvertGuid(fieldInfo, value) : new Guid(value));
                    break;

                case "System.Boolean":
                    fieldInfo.SetValue(item, (ConvertBoolean != null) ? ConvertBoolean(fieldInfo, value) : Boolean.Parse(value));
                    break;
                }
            }
            catch {
                switch(ErrorBehaviour) {
                // Under Ignore the field keeps its previous value and assignment continues with
                // the next column.
                case EnErrorBehaviour.Ignore:
                    break;
                case EnErrorBehaviour.SkipElement:
                case EnErrorBehaviour.StopParsing:
                    return false;
                }
            }

            return true;
        }
    }
}
