/*
 * File helpers for the debug logger: FormatText lays a message out by a percent-separated pattern,
 * and CreateEditFile creates the folder and file as needed and appends the text, retrying on IO
 * errors.
 */
using System;
using System.Linq;

namespace RenmeRen
{
    public class Utility
    {
        /// <summary>
        /// Strips the last backslash-separated segment and ensures that directory exists. Replace
        /// removes every occurrence of that segment, not only the trailing one. A path with no
        /// backslash has no folder part, so nothing is created for it.
        /// </summary>
        public static bool CreateDirectory(string Path)
        {
            bool IsSuccess = false;
            try
            {
                var parts = Path.Split('\\');
                if (parts.Length == 1)
                    return true;
                Path = Path.Replace("\\" + parts[parts.Length - 1], "");
                if (!System.IO.Directory.Exists(Path))
                {
                    System.IO.Directory.CreateDirectory(Path);
                    IsSuccess = true;
                }
                else IsSuccess = true;
            }
            catch (Exception)
            {
                // Any failure is rethrown as a plain Exception; CreateEditFile retries only
                // IOException, so this one escapes it at once.
                throw new Exception(String.Format("Couldnot create {0} path", Path));
            }
            return IsSuccess;
        }

        /// <summary>
        /// Makes up to three attempts, 500 ms apart, when an IOException occurs; the third failure
        /// returns false instead of throwing. Each successful call writes Text followed by a line
        /// break.
        /// </summary>
        public static bool CreateEditFile(string Path, string Text)
        {
            var retries = 3;
            for (var i = 0; i < retries; ++i)
            {
                try
                {
                    CreateDirectory(Path);
                    // A missing file is created empty and then written; an existing one is opened
                    // in append mode, so earlier entries are kept.
                    if (!(System.IO.File.Exists(Path)))
                    {
                        System.IO.File.Create(Path).Dispose();
                        using (System.IO.StreamWriter sw = new System.IO.StreamWriter(Path))
                        {
                            sw.WriteLine(Text);
                            sw.Close();
                            sw.Dispose();
                        }
                    }
                    else if (System.IO.File.Exists(Path))
                    {
                        using (System.IO.StreamWriter sw = new System.IO.StreamWriter(Path, true))
                        {
                            sw.WriteLine(Text);
                            sw.Close();
                        }


                    }
                    return true;
                }
                catch (System.IO.IOException)
                {
                    if (i < retries - 1)
                        System.Threading.Thread.Sleep(500);
                    else
                        return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Splits Format on '%' and emits text only for segments containing date, newline or
        /// message, so literal text such as brackets is dropped. Example:
        /// "[%date]%newline%message%newline%newline" gives "[", "date]", "newline", "message",
        /// "newline", "newline", producing " [short date short time] ", a line break, Text, then
        /// two line breaks.
        /// </summary>
        public static string FormatText(string Text, string Format)
        {
            string[] formats;
            try
            {
                // Null or empty Text, and any exception such as one from a null Format, yield the
                // marker string instead of throwing.
                if (String.IsNullOrEmpty(Text))
                    return "ERRORRRRR";
                formats = Format.Split('%');
                string formattedText = "";
                for (int i = 0; i < formats.Length; i++)
                {
                    if (formats[i].Contains("date"))
                        formattedText += " [" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + "] ";
                    else if (formats[i].Contains("newline"))
                        formattedText += Environment.NewLine;
                    else if (formats[i].Contains("message"))
                        formattedText += Text;
                }
                return formattedText;
            }
            catch
            {
                return ("ERRORRRRR");
            }
        }
    }
}
