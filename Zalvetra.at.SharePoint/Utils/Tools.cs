/*
 * Trims a file name, then removes the first character that SharePoint rejects in URL leaf names.
 * It searches again after each removal until no illegal character is found.
 */
using Microsoft.SharePoint.Utilities;

namespace Zalvetra.at.SharePoint.Utils
{
    public static class Tools
    {
        /// <summary>
        /// Removes illegal chars from filenames
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string RemoveIllegalUrlCharacters(string input)
        {
            input = input.Trim();
            int illegalIndex = SPUrlUtility.IndexOfIllegalCharInUrlLeafName(input);
            while (illegalIndex >= 0)
            {
                input = input.Remove(illegalIndex, 1);
                illegalIndex = SPUrlUtility.IndexOfIllegalCharInUrlLeafName(input);
            }
            return input;
        } 
    }
}
