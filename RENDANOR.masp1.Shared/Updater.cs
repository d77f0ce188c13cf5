/*
 * Downloads a plain-text list of values from a URL and answers lookups by module and key. Each
 * call fetches the text again and splits it into lines of the form "module: key=value, key=value".
 * Every well-formed pair becomes a filled UpdateQuery. GetValues then looks up each caller query
 * in that list and writes the value and a validity flag back into the caller's objects.
 */
using RENDANOR.masp1.Shared.Base;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace RENDANOR.masp1.Shared
{
    public class Updater
    {
        public static List<UpdateQuery> GetAllEntries(string url)
        {
            string updateInformationString = ReadUpdateString(url);
            return GetAllQueries(updateInformationString);
        }

        /// <summary>
        /// Queries are filled in place. A key that is missing, or whose value is blank, ends with
        /// ResponseValid false. If the download fails, the exception propagates before any query is
        /// changed.
        /// </summary>
        public static void GetValues(string url, params UpdateQuery[] queries)
        {
            string updateInformationString = ReadUpdateString(url);
            List<UpdateQuery> allQueries = GetAllQueries(updateInformationString);

            for(int index = 0; index < queries.Length; index++)
            {
                UpdateQuery current = queries[index];
                current.ResponseValue = GetResponse(current.RequestModule, current.RequestKey, allQueries);
                current.ResponseValid = !string.IsNullOrWhiteSpace(current.ResponseValue);
            }
        }

        private static string ReadUpdateString(string url)
        {
            WebRequest request = WebRequest.Create(url);
            // The timeout is in milliseconds, so a server that takes longer than one second to
            // respond makes GetResponse throw.
            request.Timeout = 1000;
            using (Stream stream = request.GetResponse().GetResponseStream())
            {
                // StreamReader uses its default encoding detection: UTF-8 unless a byte order mark
                // says otherwise.
                StreamReader sr = new StreamReader(stream);
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Example: "fw: version=1.2, url = x" yields two queries for module "fw", with keys
        /// "version" and "url" and values "1.2" and "x". A line with no colon, or more than one, is
        /// dropped whole. A pair with no '=', or more than one, is dropped alone. So neither values
        /// nor keys can contain ':' or '='.
        /// </summary>
        private static List<UpdateQuery> GetAllQueries(string updateInformationString)
        {
            string[] allLines = updateInformationString.Replace("\r\n","\n").Split('\n');
            List<UpdateQuery> queries = new List<UpdateQuery>();
            foreach (string line in allLines)
            {
                if(!string.IsNullOrEmpty(line.Trim()))
                {
                    string[] lineSplitted = line.Split(':');
                    if (lineSplitted.Length == 2)
                    {
                        // First element is the module name, second element is all the entries.
                        string[] valueSplitted = lineSplitted[1].Split(',');
                        foreach (string module in valueSplitted)
                        {
                            string[] moduleSplitted = module.Split('=');
                            if(moduleSplitted.Length == 2)
                            {
                                // First entry is key, second entry is value.
                                UpdateQuery query = new UpdateQuery(lineSplitted[0].Trim(), moduleSplitted[0].Trim());
                                query.ResponseValid = true;
                                query.ResponseValue = moduleSplitted[1].Trim();
                                queries.Add(query);
                            }
                        }
                    }
                }
            }
            return queries;
        }

        /// <summary>
        /// The first match wins, so a repeated module and key returns the earlier value. Only the
        /// request side is trimmed here, because the stored side was trimmed during parsing. The
        /// comparison is case-sensitive.
        /// </summary>
        private static string GetResponse(string requestModule, string requestKey, List<UpdateQuery> allQueries)
        {
            foreach (UpdateQuery query in allQueries)
            {
                if(requestModule.Trim() == query.RequestModule && requestKey.Trim() == query.RequestKey)
                {
                    return query.ResponseValue;
                }
            }
            return string.Empty;
        }
    }
}
