using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;

namespace CompactFrameworkHelperFunctions {
	/**
	 * Helper functions
	 */

	internal class CF_HelperFunctions
	{
		/** Public Section **/

		/**
		 * Removes all empty entries from the specified string array.
		 *
		 * @param splitString A string array of values.
		 * @returns A string array of values with any empty strings removed.
		 */
		public static string[] CF_RemoveEmptyEntries(string[] splitString)
		{	if(splitString.Length == 0)
				return null;	//	if the string has zero elements

			// There is at least one char
			int tStringCnt = 0;
			for (int i = 0; i < splitString.Length; i++)
				{ // First find the empty string ""
					if (string.Compare("", splitString[i]) != 0)
					{	tStringCnt++;
					}
				}
			if (tStringCnt == 0)	//	no non-empty strings found
				return null;

			string[] newString;

			// Allocates the space
			newString = new string[tStringCnt];
			tStringCnt = 0;

			// Retrive the non "" string and allocates
			for (int i = 0; i < splitString.Length; i++)
			{
				if (string.Compare("", splitString[i]) != 0)
				{	newString[tStringCnt] = splitString[i];
					tStringCnt++;
				}

			}

			return newString;
		}

		/**
		* An extension of the Array object that resizes the value of the passed in Array.
		*
		* @param a An instance of the Array object onto which to extend the functionality.
		* @param newSize The new size of the resized array.
		*/

		public static void CF_ResizeArray(ref Array a, int newSize) {
			Array newArray = Array.CreateInstance(a.GetType().GetElementType(), newSize);
			int preserveLength = Math.Min(a.Length, newSize);
			if (preserveLength > 0) {
				System.Array.Copy(a, newArray, preserveLength);
			}
			a = newArray;
		}

		/**
		 * Gets a list of all files from the directory passed as an argument. The list is then
		 * populated into the List object that is passed as the third argument. If the fourth
		 * argument is true, the process is recursive and will search all subdirectories.
		 *
		 * @param aDirectory The name of a valid directory on the drive.
		 * @param searchPatern Specifies the file to match on.
		 * @param fileList An ArrayList that is populated by this function.
		 * @param searchSubDirectories true to recursivly enumerate all subdirectories; otherwise, false.
		 */
		public static void CF_DirectoryGetFiles(string aDirectory, string searchPatern, ref ArrayList fileList, bool searchSubDirectories)
		{
			// A missing directory adds nothing and leaves fileList as passed, possibly null.
			if (!Directory.Exists(aDirectory)) {
				return;
			}

			if (fileList == null) {
				fileList = new ArrayList();
			}

			string[] fileNames = null;
			// Get the file names from this directory
			if (searchPatern.Length != 0) {
				fileNames = Directory.GetFiles(aDirectory, searchPatern);		
			} else {
				fileNames = Directory.GetFiles(aDirectory);
			}
			int i;

			// Populate the list with the files from this directory
			for (i = 0; i < fileNames.Length; i++) {
				fileList.Add(fileNames[i]);
			}

			// Get the subdirectory names
			string[] subDirectories = Directory.GetDirectories( aDirectory );

			// If searching sub-directories...
			if (searchSubDirectories) {
				foreach(string subDirectory in subDirectories) {
					// Do a recursive search
					CF_DirectoryGetFiles(subDirectory, searchPatern, ref fileList, searchSubDirectories);
				}
			}
		}

		/**
		 * Splits the string passed as the first argument, on the strings passed as the second
		 * argument. The third argument specifies if empty entries that result from the string
		 * split are removed or not.
		 *
		 * @param stringToSplit The string to split.
		 * @param stringToSplitOn The string to split it on.
		 * @param removeEmptyEntries true to specify that empty entries in the returned array are removed; otherwise, false.
		 * @returns The split string as an array of strings.
		 */
		public static string[] CF_SplitString(string stringToSplit, string stringToSplitOn, bool removeEmptyEntries) {
			// Check the string pass arguments in
			if (stringToSplit == null)
			{	return (new string[0]);
			}
			if (stringToSplit.Length == 0)
			{	return (new string[0]);
			}
			if (stringToSplitOn == null)
			{	return (new string[0]);
			}
			if (stringToSplitOn.Length == 0)
			{	return (new string[0]);
			}

			string[] tSplitString = null;
			int i = stringToSplit.IndexOf(stringToSplitOn);
			if( i < 0 )
			{//	the split characters aren't in the string:
				//	return an array with a single element
				tSplitString = new string[1];
				tSplitString[0] = stringToSplit;
				return tSplitString;
			}

			ArrayList temStr = new ArrayList();
			// A leading separator produces an empty first entry. A trailing separator adds no
			// final empty entry, because the loop stops once the remainder is empty.
			temStr.Add(stringToSplit.Substring(0,i));
			stringToSplit = stringToSplit.Substring(i + stringToSplitOn.Length);
			while( stringToSplit.Length > 0)
			{	i = stringToSplit.IndexOf(stringToSplitOn);
				if(i < 0)
				{	temStr.Add(stringToSplit);
					break;
				}
				temStr.Add(stringToSplit.Substring(0,i));
				stringToSplit = stringToSplit.Substring(i + stringToSplitOn.Length);
			}

			int tStringCnt = temStr.Count;

			// Now we know how many strings we have
			if (removeEmptyEntries)
			{	tStringCnt = 0;
				for( i=0 ; i < temStr.Count ; i++)
				{	if( ((string)temStr[i]).Length != 0)
						tStringCnt++;
				}
			} // else assume the string will be what it is without removing empty entries

			tSplitString = new string[tStringCnt];
			int j = 0;
			for ( i=0 ; i < temStr.Count ; i++)
			{	if( !removeEmptyEntries || ((string)temStr[i]).Length != 0)
				{	tSplitString[j] = ((string)temStr[i]);
					j++;
				}
			}

			return (tSplitString);
		}
	} // CF_HelperFunctions class


} // CompactFrameworkHelperFunctions namespace
