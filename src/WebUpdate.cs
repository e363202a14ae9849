/*
 * Brings two local folders in line with file lists published as XML on a web server.
 * update_from_web reads the source list through get_file_info and downloads each listed file whose
 * local copy is missing or has a different write time. It stamps each download with the listed
 * time so the next run skips it. It then reads the default-program list, deletes any top-level
 * file in the default folder that the list does not name, and downloads into that folder the same
 * way. A failure stops the run and returns a message instead of throwing; success returns the
 * counts of files written.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace BootFlasher
{
    public class WebUpdate
    {
        /// <summary>
        /// Files downloaded in the current call; each count is reset just before its folder's loop.
        /// </summary>
        int source_file_count = 0;
        int default_file_count = 0;

        /// <summary>
        /// Returns a message for the user on every path. Files written before a failure stay on
        /// disk, and the WebClient is disposed before each return.
        /// </summary>
        public string update_from_web(string User_Dir, string Source_Dir, string Default_Dir)
        {
            ArrayList source_file_info = new ArrayList();
            ArrayList default_file_info = new ArrayList();
            WebClient web_client = new WebClient();

            try
            {
                source_file_info = get_file_info("https://www.firmware-updates.example/Source_Files/Source.xml");
            }
            catch(Exception ex)
            {
                result_str = "Failed to Connect to Website\n\n" + ex.Message;
                web_client.Dispose();
                return result_str;
            }

            source_file_count = 0;
            foreach (file_info source_file in source_file_info)
            {
                // Assume a download is needed until the local copy proves current.
                source_file.replace = true;

                // An exact match with the local write time. It holds only because a finished
                // download sets that time to the listed value below.
                if (File.Exists(Source_Dir+@"\"+source_file.fn_wo_txt) && source_file.time == File.GetLastWriteTime(Source_Dir + @"\" + source_file.fn_wo_txt))
                {
                    source_file.replace = false;
                }

                if (source_file.replace)
                {
                    source_file_count++;

                    try
                    {
                        // Stops the run before anything is written if the listed name resolves
                        // outside Source_Dir, for example through "..\"; the throw lands in the
                        // catch below.
                        if (!is_inside_dir(Source_Dir, Source_Dir + @"\" + source_file.fn_wo_txt))
                        {
                            throw new IOException("Invalid file name");
                        }
                        web_client.DownloadFile("https://www.firmware-updates.example/Source_Files/" + source_file.filename, Source_Dir + @"\" + source_file.fn_wo_txt);
                        // Without this stamp the file would keep its download time and be fetched
                        // again on every run.
                        File.SetLastWriteTime(Source_Dir + @"\" + source_file.fn_wo_txt, source_file.time);
                    }
                    catch(Exception ex)
                    {
                        result_str = source_file.fn_wo_txt + " Failed to Download\n\n" + ex.Message;
                        web_client.Dispose();
                        return result_str;
                    }
                }
            }

            try
            {
                default_file_info = get_file_info("https://www.firmware-updates.example/Default_Prog_Files/Def_Prog.xml");
            }
            catch(Exception ex)
            {
                result_str = "Failed to Connect to Website\n\n" + ex.Message;
                web_client.Dispose();
                return result_str;
            }

            // Only files directly in Default_Dir are checked, and names are compared
            // case-sensitively with the listed names after ".txt" is stripped. A file whose case
            // differs from the list is deleted and then downloaded again.
            foreach (string default_file_name in Directory.EnumerateFiles(Default_Dir, "*").Select(Path.GetFileName))
            {
                bool delete_it = true;
                foreach (file_info default_xml_file in default_file_info)
                {
                    if (default_xml_file.fn_wo_txt == default_file_name)
                    {
                        delete_it = false;
                        break;
                    }
                }
                if (delete_it)
                {
                    File.Delete(Default_Dir + @"\" + default_file_name);
                }
            }

            default_file_count = 0;
            foreach (file_info default_file in default_file_info)
            {
                default_file.replace = true;

                if (File.Exists(Default_Dir+@"\"+default_file.fn_wo_txt) && default_file.time == File.GetLastWriteTime(Default_Dir + @"\" + default_file.fn_wo_txt))
                {
                    default_file.replace = false;
                }

                if (default_file.replace)
                {
                    default_file_count++;

                    try
                    {
                        // Same containment rule as for the source folder, applied to Default_Dir.
                        if (!is_inside_dir(Default_Dir, Default_Dir + @"\" + default_file.fn_wo_txt))
                        {
                            throw new IOException("Invalid file name");
                        }
                        web_client.DownloadFile("https://www.firmware-updates.example/Default_Prog_Files/"+default_file.filename, Default_Dir + @"\" + default_file.fn_wo_txt);
                        File.SetLastWriteTime(Default_Dir + @"\" + default_file.fn_wo_txt, default_file.time);
                    }
                    catch(Exception ex)
                    {
                        result_str = default_file.fn_wo_txt + " Failed to Download\n\n" + ex.Message;
                        web_client.Dispose();
                        return result_str;
                    }
                }
            }

            web_client.Dispose();
            // The message also tells the user that updating these folders does not program the
            // device; flashing is a separate step.
            result_str = "All files are up to date.\n\n" + source_file_count.ToString() + " Source Files Written\n" + default_file_count.ToString() + " Default Files Written" +
                "\n\nNote:\nThis operation does NOT program the Sky Commander\ndirectly. You must still perform the flash programming\noperation.";
            return result_str;
        }

        private ArrayList get_file_info(string path)
        {
            ArrayList files = new ArrayList();
            // Every File element anywhere in the document becomes one entry. A missing Name,
            // SizeByte or ModifiedDate attribute throws, and the caller reports that as a
            // connection failure.
            IEnumerable<XElement> file_elements = XDocument.Load(path).Descendants("File");
            TimeZoneInfo chicago_tz = TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time");
            TimeZoneInfo local_tz = TimeZoneInfo.Local;
            foreach (var file in file_elements)
            {
                file_info xml_info = new file_info();
                xml_info.filename = file.Attribute("Name").Value;

                // Strips only the final extension. "a.S.txt" is stored locally as "a.S", while
                // "a.txt" keeps its name because it has no ".S".
                if (xml_info.filename.Contains(".S") && xml_info.filename.EndsWith(".txt"))
                {
                    xml_info.fn_wo_txt = xml_info.filename.Remove(xml_info.filename.LastIndexOf('.'));
                }
                else
                {
                    xml_info.fn_wo_txt = xml_info.filename;
                }

                xml_info.path = path + @"\" + xml_info.filename;
                string size_str = file.Attribute("SizeByte").Value;
                // Thousands separators are removed before parsing, so "1,024" becomes 1024.
                size_str = size_str.Replace(",", "");
                xml_info.size = Convert.ToInt32(size_str);
                // Expects text such as "4:05:09 PM" after a month/day/year date; any other layout
                // throws.
                xml_info.time = DateTime.ParseExact(file.Attribute("ModifiedDate").Value, "M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture);
                // The listed time is in US Central time and is converted to this machine's zone,
                // so that it matches values from File.GetLastWriteTime.
                xml_info.time = TimeZoneInfo.ConvertTime(xml_info.time, chicago_tz, local_tz);
                xml_info.replace = false;
                files.Add(xml_info);
            }

            return files;
        }

        private static bool is_inside_dir(string dir, string file_path)
        {
            // The trailing separator keeps a sibling such as "C:\Src2\x" from passing as inside
            // "C:\Src".
            string base_path = Path.GetFullPath(dir + @"\");
            string full_path = Path.GetFullPath(file_path);
            // The length check rejects a path that resolves to the directory itself.
            return full_path.Length > base_path.Length && full_path.StartsWith(base_path, StringComparison.OrdinalIgnoreCase);
        }

        private string result_str = "";

        /// <summary>
        /// One listed file: its server name, local name, size, converted time and whether this run
        /// must fetch it.
        /// </summary>
        private class file_info
        {
            public string filename { get; set; }
            public string fn_wo_txt { get; set; }
            public string path { get; set; }
            public int size { get; set; }
            public DateTime time { get; set; }
            public bool replace { get; set; }
        }
    }
}
