/*
 * Holds the pairs of a key=value text file in memory, sorted by key, and writes them back on Save
 * or when the object is finalized. Load keeps lines that start with a letter or digit and contain
 * exactly one "=", trimming both sides. The typed getters return the stored value or the given
 * default, and they record the default in memory when the key is missing or its value cannot be
 * parsed, so a later Save writes it to the file.
 */
using System;
using System.IO;
using System.Collections;

namespace PeltaDex.Core.ProgramServices
{
    /// <summary>
    /// Reads and writes simple "key=value" text files.
    /// </summary>
	public class KeyValueFile
	{
        /// <summary>
        /// Maps keys to string values. SortedList keeps keys in order, so Save writes them sorted
        /// rather than in file order.
        /// </summary>
        protected SortedList data;
        /// <summary>
        /// Target of Save. It is null until Load or SaveAs sets it, and Load resets it to null when
        /// the file cannot be opened or read.
        /// </summary>
        protected string filename;
        protected bool dataLoaded;

		public KeyValueFile()
		{
            Init();
		}

        public KeyValueFile(string filename)
        {
            Init();
            Load(filename);
        }

        /// <summary>
        /// Writes the current pairs, including defaults recorded by the getters, back to filename;
        /// nothing is written when filename is null.
        /// </summary>
        ~KeyValueFile()
        {
            Save();
        }

        /// <summary>
        /// Virtual so subclasses can set up more state; both constructors call it first.
        /// </summary>
        protected virtual void Init()
        {
            data = new SortedList();
            dataLoaded = false;
            filename = null;
        }

        /// <summary>
        /// Returns true only if at least one pair was read. An open or read error is swallowed and
        /// also gives false, and then the finalizer does not write the file back.
        /// </summary>
        public bool Load(string filename)
        {
            bool returnBool = false;

            bool eof = false;
            string lineString;
            StreamReader lrd = null;
            // The name is kept even when the file holds no valid pairs, so Save can later create
            // or rewrite it.
            this.filename = filename;

            try
            {

                //Create a textreader object (lrd) pass it the filename
                //attempt to read line till eof
                lrd = new StreamReader(filename);

                while (!eof)
                {
                    //readline from file
                    lineString = lrd.ReadLine();

                    if (lineString != null)
                    {
                        //Is the 1st char a alpha-numeric
                        if (lineString.Length > 0 && Char.IsLetterOrDigit(lineString, 0))
                        {
                            //break the string at "=" 
                            string[] items;
                            string key;
                            string value;

                            // Lines with no "=" or with more than one split into other than two
                            // parts and are skipped, as are lines starting with a space, "#" or
                            // another non-alphanumeric character.
                            items = lineString.Split('=');

                            //if the line holds exactly one "="
                            if (items.Length == 2)
                            {
                                // Both sides are trimmed, so "a = 1" stores key "a" with value
                                // "1". A repeated key keeps the last value, because Set
                                // overwrites.
                                key = items[0].Trim();
                                value = items[1].Trim();
                                //add to struct
                                SetString(key, value);
                            }
                        }
                    }
                    else
                    {
                        eof = true;
                    }
                }
                // Load does not clear data first, so pairs from an earlier Load also count here.
                if (data.Count > 0)
                {
                    returnBool = true;
                }
            }
            catch
            {
                this.filename = null;
            }
            finally
            {
                if (lrd != null)
                {
                    lrd.Close();
                }
            }

            dataLoaded = returnBool;

            return returnBool;
        }

        public bool Save()
        {
            bool returnBool = false;
            StreamWriter wrt = null;
            
            try
            {
                if (filename != null)
                {
                    // The file is created or overwritten. Comments and skipped lines from the
                    // loaded file are not kept.
                    wrt = new StreamWriter(filename);

                    string value;

                    foreach (string key in data.Keys)
                    {
                        value = (string)data[key];

                        wrt.WriteLine(key + "=" + value);
                    }
                    returnBool = true;
                }
            }
            catch
            {
            }
            finally
            {
                if (wrt != null)
                {
                    wrt.Close();
                }
            }

            // False when there is no file name or the write failed.
            return returnBool;
        }

        public bool SaveAs (string filename)
        {
            this.filename = filename;

            return Save();
        }

        public virtual string GetString( string keyString, string defaultString )
        {
            string returnString = null;

            if (data.ContainsKey(keyString))
            {
                returnString = (string)data[keyString];
            }

            // A missing key with a non-null default stores that default. For example,
            // GetString("PackageType", "none") on a file without that key returns "none" and adds
            // PackageType=none to data.
            if ((returnString == null) && (defaultString != null))
            {
                returnString = defaultString;

                Set (keyString,returnString);
            }

            return returnString;
        }

        public virtual int GetInt(string keyString, int defaultValue)
        {
            int value = defaultValue;
            string valueString;

            valueString = GetString(keyString, defaultValue.ToString());
            try
            {
                // Convert.ToInt32 throws on text like "abc" or on numbers beyond the int range.
                // The catch then returns the default and stores it over the bad value, so "abc"
                // with default 0 gives 0 and the pair becomes "0".
                value = Convert.ToInt32(valueString.Trim());
            }
            catch
            {
                Set(keyString, value);
            }

            return value;
        }

        public virtual double GetDouble( string keyString, double defaultValue )
        {
            double value = defaultValue;
            string valueString;

            valueString = GetString(keyString, defaultValue.ToString());

            try
            {
                value = Convert.ToDouble( valueString.Trim());
            }
            catch
            {
                Set(keyString, value);
            }

            return value;
        }

        public virtual bool GetBool( string keyString, bool defaultBool )
        {
            bool boolValue = defaultBool;
            string valueString;

            valueString = GetString(keyString, defaultBool.ToString());

            // Matching ignores case. A value like "maybe" keeps the default, which is then written
            // over it as "True" or "False".
            switch (valueString.ToLower())
            {
                // you have to leave the defaults as the default bool value.
                case "1":
                    boolValue = true;
                    break;
                case "y":
                    boolValue = true;
                    break;
                case "yes":
                    boolValue = true;
                    break;
                case "on":
                    boolValue = true;
                    break;
                case "true":
                    boolValue = true;
                    break;
                case "0":
                    boolValue = false;
                    break;
                case "n":
                    boolValue = false;
                    break;
                case "no":
                    boolValue = false;
                    break;
                case "off":
                    boolValue = false;
                    break;
                case "false":
                    boolValue = false;
                    break;
                default:
                    Set( keyString, boolValue );
                    break;
            }
            return boolValue;
        }

        protected virtual bool Set(string keyString, object valueItem)
        {
            // Values are always stored through ToString, so the typed setters and getters
            // round-trip through text.
            if (data.ContainsKey(keyString))
            {
                // set the value
                data[keyString] = valueItem.ToString();
            }
            else
            {
                // insert 
                data.Add(keyString, valueItem.ToString());
            }

            return true;
        }

        public virtual bool SetString(string keyString, string valueString)
        {
            // Null or empty keys are ignored, yet true is still returned.
            if ((keyString != null) && (keyString != ""))
            {
                Set(keyString, valueString);
            }
            return true;
        }

        public virtual bool SetInt(string keyString, int valueInt)
        {
            return SetString(keyString, valueInt.ToString());
        }

        public virtual bool SetBool(string keyString, bool valueBool)
        {
            return SetString(keyString, valueBool.ToString());
        }

        public virtual bool SetDouble(string keyString, double valueDouble)
        {
            return SetString(keyString, valueDouble.ToString());
        }
	}
}
