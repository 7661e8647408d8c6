/*
 * Copies the example site's default.aspx, web.config and App_Data/SharePoint.xml into a fresh
 * temporary folder. It then starts example/run under bash with SITE and PORT set and blocks until
 * the root URL answers with a success status. Tests change the copied files through Write, Page
 * and Config, and request pages through Response, Get and Post on one shared HttpClient whose base
 * address is that port. Dispose stops the run script and deletes the folder, so the copy lives
 * exactly as long as the fixture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace ValsaTo.Tests
{
    // Serves a copy of example/ through example/run, the way the project is started, for the tests to write to and request.
    public class Site : IDisposable
    {
        private string _Example;
        private string _Folder;
        private Process _Run;
        private HttpClient _Http;

        public Site()
        {
            string repo = AppContext.BaseDirectory;
            // Walks up from the test binary's folder one parent at a time until a folder holding
            // example/run is found, so the tests run from any build output depth.
            while (!File.Exists(Path.Combine(repo, "example", "run")))
                repo = Path.GetDirectoryName(repo);
            _Example = Path.Combine(repo, "example");
            _Folder = Directory.CreateTempSubdirectory("valsato-site-").FullName;
            Directory.CreateDirectory(Path.Combine(_Folder, "App_Data"));
            foreach (string file in new string[] { "default.aspx", "web.config", "App_Data/SharePoint.xml" })
                File.Copy(Path.Combine(_Example, file), Path.Combine(_Folder, file));

            // Listening on port 0 lets the system pick an unused loopback port; it is released
            // again at once so example/run can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(_Example, "run"));
            start.Environment["SITE"] = _Folder;
            start.Environment["PORT"] = port.ToString();
            start.RedirectStandardOutput = true;
            _Run = Process.Start(start);
            _Run.BeginOutputReadLine();
            _Http = new HttpClient();
            _Http.BaseAddress = new Uri("http://127.0.0.1:" + port + "/");
            _Http.Timeout = TimeSpan.FromMinutes(2);
            // Polls every half second; a run script that exits, or more than 300 failed tries
            // (about two and a half minutes), ends the wait with an exception.
            for (int i = 0; !Answers(); i++)
            {
                if (_Run.HasExited || i > 300)
                    throw new Exception("example/run did not start");
                Thread.Sleep(500);
            }
        }

        private bool Answers()
        {
            try
            {
                return Response("").IsSuccessStatusCode;
            }
            catch (AggregateException)
            {
                // Result wraps a refused or failed connection in AggregateException, so a server
                // that is not up yet reads as not answering rather than failing the constructor.
                return false;
            }
        }

        public string Example(string file)
        {
            return File.ReadAllText(Path.Combine(_Example, file));
        }

        public string Read(string file)
        {
            return File.ReadAllText(Path.Combine(_Folder, file));
        }

        public void Write(string file, string text)
        {
            string path = Path.Combine(_Folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        // the example page, with these attributes on the web part in place of its ListName
        public void Page(string file, string attributes, string title = "Survey Archive")
        {
            // Only the web part's exact Title and ListName pair in the example page is replaced,
            // so an empty attributes string leaves the part with no ListName at all.
            Write(file, Example("default.aspx").Replace("Title=\"Survey Archive\" ListName=\"QuickPolls\"", "Title=\"" + title + "\" " + attributes));
        }

        // the example's web.config with these appSettings; ASP.NET restarts the application when it changes
        public void Config(string appSettings)
        {
            string config = Example("web.config").Replace("<appSettings>", "<appSettings>" + appSettings);
            // Leaving an unchanged web.config alone avoids both an application restart and the
            // three-second wait below.
            if (config == Read("web.config"))
                return;
            Write("web.config", config);
            Thread.Sleep(3000);
        }

        public HttpResponseMessage Response(string url)
        {
            return _Http.GetAsync(url).Result;
        }

        public string Get(string url)
        {
            return Response(url).Content.ReadAsStringAsync().Result;
        }

        public string Post(string url, Dictionary<string, string> form)
        {
            return _Http.PostAsync(url, new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            // The script gets SIGTERM through the kill command, and the fixture waits for it to
            // exit before removing the folder it serves.
            Process.Start("kill", "-TERM " + _Run.Id).WaitForExit();
            _Run.WaitForExit();
            Directory.Delete(_Folder, true);
        }
    }
}
