using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Globalization;

namespace SendFileImage
{
    class main
    {
        static string CONFIG = "app.config";
        static string FOLDER = "images";
        static string URL = "https://storage.imageserver.example:5002/api/post_image";
        static CultureInfo ci = CultureInfo.InvariantCulture;
        static string DATE_PATTERN = "MM/dd/yyyy HH:mm:ss zzz";

        static void Main()
        {
             /////LOGGER FILE/////
            string logger_file = "logs/sendfile_" + DateTime.Now.ToString("yyyy_MM_dd", ci) + ".log";
            /////MAC ADDRESS/////
            string shop_id = "";
            string cam_id = "";
            string mac_address = "";
            try
            {
                mac_address = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                .Select(nic => nic.GetPhysicalAddress().ToString()).FirstOrDefault();
            }
            catch(Exception e)
            {
                Logger(DateTime.Now.ToString( DATE_PATTERN, ci ) + "===" + e.ToString(), logger_file);
                Environment.Exit(0);
            }
            Logger(DateTime.Now.ToString( DATE_PATTERN, ci ) + "===" + mac_address, logger_file);
            /////SHOP_ID && CAM_ID/////
            try
            {
                string[] lines = File.ReadAllLines(CONFIG);
                foreach (string line in lines) {
                    if (line.Contains("shop id")) {
                        string[] words = line.Split('"');
                        shop_id = words[words.Length - 2];
                    }
                    if (line.Contains("camera id")) {
                        string[] words = line.Split('"');
                        cam_id = words[words.Length - 2];
                    }
                    if (line.Contains("server url")) {
                        string[] words = line.Split('"');
                        URL = words[words.Length - 2];
                    }
                }
            }
            catch (Exception e)
            {
                Logger(DateTime.Now.ToString( DATE_PATTERN, ci ) + "===" + e.ToString(), logger_file);
                Environment.Exit(0);
            };
            Logger(DateTime.Now.ToString( DATE_PATTERN, ci ) + "===shop: " + shop_id, logger_file);
            Logger(DateTime.Now.ToString( DATE_PATTERN, ci ) + "===cam: " + cam_id, logger_file);
            /////SEND FILE TO SERVER/////
            foreach(var filename in Directory.EnumerateFiles(FOLDER, "*.jpg")) {
                long tick_start = DateTime.Now.Ticks/10000;
                try
                {
                    string[] metadata = Path.GetFileName(filename).Split('.')[0].Split('_');
                    string json = "";
                    
                    try
                    {
                        json = "{ \"shop_id\":\"" + shop_id + "\",\"cam_id\":\"" + cam_id + "\",\"id\":\"" + metadata[1] + "\",\"top\":\"" + metadata[2] + "\",\"left\":\"" + metadata[3] + "\",\"right\":\"" + metadata[4] + "\",\"bot\":\"" + metadata[5] + "\",\"time\": \"" + metadata[0] + "\", \"score\":\"" +  metadata[6] + "\", \"mac_address\":\"" + mac_address + "\"}" ;
                    }
                    catch (Exception e)
                    {
                        Logger(DateTime.Now.ToString( DATE_PATTERN, ci ) + "===" + e.ToString(), logger_file);
                        Logger(DateTime.Now.ToString( DATE_PATTERN, ci ) + "===" + filename + " | Delete file", logger_file);
                        File.Delete(Path.GetFullPath(filename));
                    }
                    PostImage(URL, Path.GetFullPath(filename), filename, json, logger_file);
                }
                catch (Exception e)
                {
                    Logger(DateTime.Now.ToString( DATE_PATTERN, ci ) + "===" + e.ToString(), logger_file);
                }
                long tick_end = DateTime.Now.Ticks/10000;
                Logger(DateTime.Now.ToString( DATE_PATTERN, ci ) + "===" + filename + " | " + (tick_end - tick_start), logger_file);
            }
        }

        private static void PostImage(
            string url,
            string path,
            string filename,
            string json,
            string logger_file
            )
        {
            var httpClient = new HttpClient();
            MultipartFormDataContent form = new MultipartFormDataContent();
            var stream = ImageFileToByteArray(path);
            form.Add(new ByteArrayContent(stream, 0, stream.Count()), "image", filename);

            var json_text = new StringContent(json);
            form.Add(json_text, "metadata");
            var response = httpClient.PostAsync(url, form).Result;
            httpClient.Dispose();
            var response_text = response.Content.ReadAsStringAsync().Result;
            Logger(DateTime.Now.ToString( DATE_PATTERN, ci ) + "===" + filename + " | " + response_text + " | " + response.StatusCode, logger_file);
            
            if (response.StatusCode == HttpStatusCode.Conflict 
                || response.StatusCode == HttpStatusCode.OK 
                || response.StatusCode == HttpStatusCode.Accepted
                || response.StatusCode == HttpStatusCode.Created
            )
            {
                Logger(DateTime.Now.ToString( DATE_PATTERN, ci ) + "===" + filename + " | Delete file", logger_file);
                File.Delete(path);
            }
        }

        private static byte[] ImageFileToByteArray(string fullFilePath)
        {
            FileStream fs = File.OpenRead(fullFilePath);
            byte[] bytes = new byte[fs.Length];
            fs.Read(bytes, 0, Convert.ToInt32(fs.Length));
            fs.Close();
            return bytes;
        }

        private static void Logger(string lines, string filename)
        {
            StreamWriter file = new StreamWriter(filename, true);
            file.WriteLine(lines);
            file.Close();
        }
    }
}
