using System.Collections.Generic;
using System.IO;

namespace ASLFileHandler
{
    /// <summary>
    /// Handler for ini files must be synchronized with the <see cref="VR3ConfigHandler"/> file
    /// </summary>
    public class INIConfigHandler : ConfigHandler
    {
        #region Properties

        /// <summary>
        /// Ident of the ASL
        /// </summary>
        private static string _ident;

        /// <summary>
        /// Path where to find and save the files
        /// </summary>
        private string path;

        /// <summary>
        /// Ident of the ASL
        /// </summary>
        public string Ident
        {
            // _ident is static, so every INIConfigHandler shares one ident even though each has
            // its own path.
            get { return _ident; }
            set
            {
                _ident = value;
                // Setting the ident writes it straight to ASLident.txt under this handler's path.
                // Null deletes the file instead.
                if (value == null) DeleteIdentFile();
                else WriteIdentFile();
            }
        }
        #endregion

        /// <summary>
        /// Create an <see cref="ConfigHandler"/> where to find and save the information given its path
        /// </summary>
        /// <param name="Path">path of the ASL, ini</param>
        public INIConfigHandler(string Path)
        {
            path = Path;
            // A missing or unreadable ident file leaves the ident null rather than throwing.
            ReadIdentFile();
        }

        public override void MakeFromFile(string path)
        {
            #region read

            //take and open the mutex
            mutex.WaitOne();
            try
            {
                //create the reader, closed when the block ends or a row fails to parse
                using StreamReader reader = new StreamReader(path);

                //make empty the modules
                Modules = new Dictionary<string, ModuleData>();

                //when Row will be null reader has read the whole file, every line is parsed and added to its module

                string Row;
                string[] ParsingResult;

                string type, name, value, unit;

                do
                {
                    Row = reader.ReadLine();
                    if (Row == null)
                    {
                        break;
                    }
                    ParsingResult = RowParser(Row);
                    // Empty rows, comment rows and rows without a module are skipped.
                    if (ParsingResult == null) continue;

                    // Every kept row must parse to all six fields; a shorter result throws
                    // IndexOutOfRangeException here.
                    type = ParsingResult[2];
                    name = ParsingResult[3];
                    value = ParsingResult[4];
                    unit = ParsingResult[5];
                    //if the module name is not yet in the module dictionary add it, should do this only at the first line of a module
                    if (!Modules.ContainsKey(ParsingResult[0]))
                    {
                        // Rows of one module need not be contiguous, since later rows join the
                        // existing entry. A repeated variable name within one module makes AddVariable
                        // throw.
                        Modules.Add(ParsingResult[0], new ModuleData());
                    }

                    //we now know for sure that the module is in the module dictionary so add the name variable and its datas to it
                    Modules[ParsingResult[0]].AddVariable(name, new VariableData(type, unit, value, ParsingResult[0], name));

                } while (true);
            }
            finally
            {
                //release the mutex, also when a row fails to parse
                mutex.ReleaseMutex();
            }

            #endregion
        }

        public override void MakeFromFile()
        {
            MakeFromFile(path + "/lung.ini");
        }

        /// <summary>
        /// Only the first module opens the file with overwrite, which truncates it and writes the
        /// header. The other three append in this fixed order. Modules not listed here are never
        /// written, and a listed one missing from Modules throws KeyNotFoundException.
        /// </summary>
        public override void WriteFull()
        {
            //the computer module is written first as it creates the file with its header
            WriteModule("(_ini_computer)", true);
            WriteModule("(_ini_ad)", false);
            WriteModule("(_ini_mechanical)", false);
            WriteModule("(_ini_asl5000)", false);
        }

        public override void WriteModule(string Module, bool overwrite)
        {
            #region writing ini file

            //take the mutex
            mutex.WaitOne();
            //create our writer
            StreamWriter writer = new StreamWriter(path + "/lung.ini", !overwrite);

            //determine if we override the file or not then add the header or not
            if (overwrite)
            {
                // Negative alignments left-justify and pad each column. The parser relies only on
                // parentheses, blanks and '=', not on these widths.
                writer.WriteLine("{0,-40}{1,-30}{2,-15}{3,-40}{4,-4}{5,-20}{6,-25}{7,-5}{8,-5}",
                    "/*(module) Variable Description:", "", "(type)", "variable_name", "=", "value", "(units)", "(min value)", "(max value)  */");
                writer.WriteLine("");
            }

            //parse every single variable of our new created module, its name, value type etc
            foreach (var variablePair in Modules[Module].Variables)
            {
                //writing the module first
                writer.WriteLine("{0,-30}{1,-40}{2,-15}{3,-40}{4,-4}{5,-20}{6,-25}{7,-5}{8,-5}",
                    Module,
                    //then the variable name
                    variablePair.Key,
                    //then the type of the variable
                    variablePair.Value.Type,
                    //then its name again
                    variablePair.Key,
                    //then the equal
                    "=",
                    //then value
                    variablePair.Value.Value,
                    //then the unit
                    variablePair.Value.Unit,
                    //then the acceptable range...
                    "()",
                    "()"
                    );
            }

            //add an empty line
            writer.WriteLine("");

            //close the writer and the mutex
            writer.Close();
            mutex.ReleaseMutex();

            #endregion
        }

        public void ReadIdentFile()
        {
            mutex.WaitOne();
            try
            {
                StreamReader reader = new StreamReader(path + "/ASLident.txt");
                _ident = reader.ReadToEnd();
                reader.Close();
                // Keeps only characters 4 to 7 of the file. A file shorter than eight characters
                // throws, and the catch leaves the ident null.
                _ident = _ident.Substring(4, 4);
            }
            catch
            {
                _ident = null;
            }
            mutex.ReleaseMutex();
        }

        public void WriteIdentFile()
        {
            mutex.WaitOne();
            // false truncates the file, so it holds only the current ident and a line break. The
            // reader takes the ident from characters 4 to 7, so four blanks go before it.
            StreamWriter writer = new StreamWriter(path + "/ASLident.txt", false);
            writer.WriteLine("    " + _ident);
            writer.Close();
            mutex.ReleaseMutex();
        }

        public void DeleteIdentFile()
        {
            mutex.WaitOne();
            // File.Delete does not throw when the file is already absent.
            File.Delete(path + "/ASLident.txt");
            mutex.ReleaseMutex();
        }

    }
}
