using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using SyncAzureCloud.Model;

namespace SyncAzureCloud.Core
{
    class CSVManager
    {
        private readonly ConfigManager cm;

        public CSVManager(ConfigManager cm) {
            this.cm = cm;
        }

        /// <summary>
        /// The file name is the stereotype part plus the index, e.g. "Profile::Block" with 3 gives
        /// "Block3.csv". A stereotype with no "::" is used whole.
        /// </summary>
        public string CSVPath(Dictionary<string,string> mainAttributes, int numberCSV)
        {
            // Throws KeyNotFoundException if mainAttributes has no "stereotype" key.
            string[] profileStereotypeSplitted = GetProfileAndStereotype(mainAttributes["stereotype"]);
            string csvName = profileStereotypeSplitted[2] +numberCSV.ToString() + ".csv";
            string csvPath = "\\" + csvName;
            string csvFullPath = cm.CSV_GENERATION_FOLDER + csvPath;
            return csvFullPath;
        }

        public void MakeFlatFile(string filePath) {

            cm.logger.log("DEBUG", "start MakeFlatFile");
            //Create the CSV Empty File:
            File.Create(filePath).Close();
            
            cm.logger.log("INFO", "the empty CSV file was created in: " + filePath);
             
        }

        public bool WriteInFlatFile(Element element, string filePath, string separator) {
                cm.logger.log("DEBUG", "start WriteInFlatFile");
                //searching and creating element line with Tag and Value pairs->Values
                string elementLine = MakeCSVLine(element, separator);
                return WriteLineCSV(filePath, elementLine);
        }

        /// <summary>
        /// Appends one row in UTF-8 and returns false on any failure instead of throwing.
        /// </summary>
        public bool WriteLineCSV(string filePath, string values)
        {
            bool result = false;
            try
            {
                //write file
                using (StreamWriter SW = new StreamWriter(filePath, true, Encoding.UTF8))
                {
                    SW.WriteLine(values);
                    cm.logger.log("DEBUG", "WriteLineCSV: Written row -> " + values);
                    //Close Stream
                    SW.Close();
                    result = true;
                }

            }catch (UnauthorizedAccessException e1)
            {
                cm.logger.log("ERROR", "WriteCSVTitles-Exception: " + e1);
                cm.logger.log("ERROR", "WriteCSVTitles-Exception: Please correct the file's location or permissions for synchronization.");
            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "WriteCSVTitles-Exception: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]");
            }
            return result;
        }

        /// <summary>
        /// Builds Name, Type, Stereotype, then one cell per key in TagValuesKey order, taking the
        /// first matching TagValue; an empty Value falls back to Notes, and a key with no TagValue
        /// gets an empty cell.
        /// </summary>
        public string MakeCSVLine(Element element, string separator) {
        
            cm.logger.log("DEBUG", "start MakeCSVLine");
            String lineToStore = element.Name + separator + element.Type + separator + element.Stereotype + separator;

            foreach (string tagKey in element.TagValuesKey)
            {
                string cell = "";
                foreach (TagValue tagValue in element.TagValues)
                {
                    if (tagValue.Tag == tagKey)
                    {
                        cell = (String.IsNullOrEmpty(tagValue.Value) ? ValidateCSVValue(tagValue.Notes, separator) : ValidateCSVValue(tagValue.Value, separator));
                        break;
                    }
                }
                lineToStore += cell + separator;
            }

            // Drops the trailing one-character separator, so the row has as many cells as the
            // header.
            lineToStore = lineToStore.Substring(0, lineToStore.Length - 1);
            return lineToStore;
        }

        public bool WriteCSVTitles(Element element, string filePath, string separator)
        {
            cm.logger.log("DEBUG", "start WriteCSVTitles");
            try
            {
                string elementLine;
				

                //Item~Type~Stereotype:
                elementLine = "Name"+separator+"Type"+ separator + "Stereotype" + separator;


                //tags: one cell per key, as in MakeCSVLine, whether or not a TagValue matches it
                foreach (String tagKey in element.TagValuesKey)
				{
                    elementLine += ValidateCSVValue(tagKey, separator) + separator;
				}
				
				elementLine = elementLine.Substring(0, elementLine.Length - 1);
				
                return WriteLineCSV(filePath, elementLine);


            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "WriteCSVTitles-Exception: " + e);
                return false;
            }
        }

        /// <summary>
        /// Wraps values containing ';', a tab or the separator in single quotes so they read as one
        /// cell. It throws on null, so a tag whose Value and Notes are both null fails here.
        /// </summary>
        public string ValidateCSVValue(string csvValue, string separator)
        {
            if (csvValue.Contains(";") || csvValue.Contains("\t") || csvValue.Contains(separator))
            {
                csvValue = "\'" + csvValue + "\'";
            }
            return csvValue;

        }

        /// <summary>
        /// Divide Profile and Stereotype:
        /// </summary>
        private string[] GetProfileAndStereotype(string profileStereotype)
        {
            string[] profileAndStereotype = new string[3];
            if (!string.IsNullOrEmpty(profileStereotype))
            {
                if (profileStereotype.Contains("::"))
                {
                    // Splitting on a single ':' makes "A::B" into {"A", "", "B"}, which puts the
                    // stereotype at index 2. An extra ':' shifts it.
                    profileAndStereotype = profileStereotype.Split(':');
                }
                else
                {
                    profileAndStereotype[2] = profileStereotype;
                }
            }
            // For null or empty input index 2 is null, so the CSV name is just the number.
            return profileAndStereotype;
        }
    }
}
