// Stand-in for the race web service (the real account and race service can't be had): a small HTTP
// server on the loopback address, port from SELNORA_SERVICE_URL (default http://localhost:8765/).
// Run: dotnet run --project stubs/SelnoRaServer [-- --data DIR]; Ctrl+C stops it.
//
// Data folder (--data DIR, else env SELNORA_SERVER_DATA, else the data folder copied next to the
// program); uploads are written there:
//   accounts.xml   <Accounts><Account user="demo" password="demo"/></Accounts>
//   races/N.xml    race N: a <Race> document in the form of the race file (Event, Stat, Boat with
//                  fixes) plus the server's own attributes: owner (user name), and from the last
//                  upload rgid, sequence, locked, private, publish (PublishState name) and message.
// Rule for the shipped demo data: a race file with rebase="true" has all its times (attributes
// start, utc, finishTimeOnStation) shifted as it is read so that its event ends (start + span) one
// hour before the server started; so the demo races are listed whatever the day.
//
// Requests (client = a client id from a login; any other is refused with 403):
//   GET  login?user=U&password=P          -> the new client id; 401 for a wrong user or password
//   GET  races?client=C&user=U&days=D     -> <Races><Race id rgid name state start end/>...</Races>:
//        U's races starting at most D days ago or later; state (RaceState) Ended=0, Live=1,
//        NotStarted=2 from start and end against now
//   GET  race?client=C&id=N               -> the stored Race document with id and state; 404 unknown
//   POST race?client=C&id=N&rgid=&sequence=&locked=&private=&replaceTracks=&state=&message=
//        body: a Race document            -> "Race saved (N)"; id 0 stores a new race. The stored
//        tracks (Boat elements) are kept when the upload has none, unless replaceTracks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace SelnoRaServer
{
    public sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataDir;
        private readonly DateTime _startedUtc = DateTime.UtcNow;
        private readonly Dictionary<int, string> _clients = new Dictionary<int, string>();

        public static void Main(string[] args)
        {
            int i = Array.IndexOf(args, "--data");
            string dir = i >= 0 && i + 1 < args.Length ? args[i + 1]
                : Environment.GetEnvironmentVariable("SELNORA_SERVER_DATA") ?? Path.Combine(AppContext.BaseDirectory, "data");
            Start(dir);
            Console.WriteLine("Race web service stand-in on port {0}, data in {1}. Ctrl+C stops it.", Port, Path.GetFullPath(dir));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Serves dataDir on the port of SELNORA_SERVICE_URL until disposed.</summary>
        public static Server Start(string dataDir)
        {
            var server = new Server(dataDir);
            server._listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            server._listener.Prefixes.Add("http://localhost:" + Port + "/");
            server._listener.Start();
            new Thread(server.Serve) { IsBackground = true }.Start();
            return server;
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private Server(string dataDir)
        {
            _dataDir = dataDir;
        }

        private static int Port
        {
            get { return new Uri(Environment.GetEnvironmentVariable("SELNORA_SERVICE_URL") ?? "http://localhost:8765/").Port; }
        }

        private string RacePath(int id)
        {
            return Path.Combine(_dataDir, "races", id + ".xml");
        }

        /// <summary>Answers the requests one at a time.</summary>
        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }  // closed
                int status;
                string reply;
                try { (status, reply) = Handle(context.Request); }
                catch (Exception e) { (status, reply) = (400, e.Message.Split('\n')[0].Trim()); }
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                if (status != 200)
                    context.Response.StatusDescription = reply;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private (int, string) Handle(HttpListenerRequest request)
        {
            var q = request.QueryString;
            string path = request.Url.AbsolutePath.Trim('/');
            if (path == "login")
            {
                var accounts = new XmlDocument();
                accounts.Load(Path.Combine(_dataDir, "accounts.xml"));
                foreach (XmlElement account in accounts.GetElementsByTagName("Account"))
                    if (account.GetAttribute("user") == q["user"] && account.GetAttribute("password") == q["password"])
                    {
                        _clients[_clients.Count + 1] = q["user"];
                        return (200, _clients.Count.ToString(CultureInfo.InvariantCulture));
                    }
                return (401, "Wrong user name or password");
            }
            if (!int.TryParse(q["client"], out int client) || !_clients.TryGetValue(client, out string user))
                return (403, "Unknown client id");
            if (path == "races")
                return q["user"] == user ? (200, ListRaces(user, int.Parse(q["days"], CultureInfo.InvariantCulture)))
                                         : (403, "Not the client's user");
            if (path != "race")
                return (404, "Not found");
            int id = int.Parse(q["id"], CultureInfo.InvariantCulture);
            if (id != 0 && !File.Exists(RacePath(id)))
                return (404, "No race " + id);
            if (request.HttpMethod == "GET")
                return (200, ReadRace(id).OwnerDocument.OuterXml);

            var upload = new XmlDocument();
            upload.Load(request.InputStream);
            XmlElement race = upload.DocumentElement;
            if (id == 0)
                id = Directory.GetFiles(Path.Combine(_dataDir, "races"), "*.xml")
                              .Select(f => int.Parse(Path.GetFileNameWithoutExtension(f), CultureInfo.InvariantCulture))
                              .DefaultIfEmpty(0).Max() + 1;
            else
            {
                XmlElement stored = ReadRace(id);
                if (stored.GetAttribute("owner") != user)
                    return (403, "Not the owner of race " + id);
                if (!bool.Parse(q["replaceTracks"]) && race["Boat"] == null)
                    foreach (XmlNode node in stored.SelectNodes("Stat|Boat"))
                        race.AppendChild(upload.ImportNode(node, true));
            }
            race.RemoveAttribute("state");
            race.SetAttribute("id", id.ToString(CultureInfo.InvariantCulture));
            race.SetAttribute("owner", user);
            foreach (string key in new[] { "rgid", "sequence", "locked", "private" })
                race.SetAttribute(key, q[key].ToLowerInvariant());
            race.SetAttribute("publish", q["state"]);
            race.SetAttribute("message", q["message"]);
            upload.Save(RacePath(id));
            return (200, "Race saved (" + id + ")");
        }

        private string ListRaces(string user, int days)
        {
            var list = new XmlDocument();
            XmlElement root = list.CreateElement("Races");
            list.AppendChild(root);
            foreach (string file in Directory.GetFiles(Path.Combine(_dataDir, "races"), "*.xml"))
            {
                XmlElement race = ReadRace(int.Parse(Path.GetFileNameWithoutExtension(file), CultureInfo.InvariantCulture));
                DateTime start = Time(race["Event"].GetAttribute("start"));
                if (race.GetAttribute("owner") != user || start < DateTime.UtcNow.AddDays(-days))
                    continue;
                XmlElement entry = list.CreateElement("Race");
                foreach (string key in new[] { "id", "rgid", "state" })
                    entry.SetAttribute(key, race.GetAttribute(key));
                entry.SetAttribute("name", race["Event"].GetAttribute("name"));
                entry.SetAttribute("start", Format(start));
                entry.SetAttribute("end", Format(start + Span(race)));
                root.AppendChild(entry);
            }
            return list.OuterXml;
        }

        /// <summary>The stored race (rebased when it asks for it) with its id and current state.</summary>
        private XmlElement ReadRace(int id)
        {
            var doc = new XmlDocument();
            doc.Load(RacePath(id));
            XmlElement race = doc.DocumentElement;
            DateTime start = Time(race["Event"].GetAttribute("start"));
            if (race.GetAttribute("rebase") == "true")
            {
                TimeSpan shift = _startedUtc.AddHours(-1) - (start + Span(race));
                foreach (XmlAttribute time in race.SelectNodes("//@start|//@utc|//@finishTimeOnStation"))
                    time.Value = Format(Time(time.Value) + shift);
                start += shift;
            }
            DateTime now = DateTime.UtcNow;
            race.SetAttribute("id", id.ToString(CultureInfo.InvariantCulture));
            race.SetAttribute("state", now < start ? "2" : now < start + Span(race) ? "1" : "0");
            return race;
        }

        private static TimeSpan Span(XmlElement race)
        {
            return TimeSpan.Parse(race["Event"].GetAttribute("span"), CultureInfo.InvariantCulture);
        }

        private static DateTime Time(string s)
        {
            return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        private static string Format(DateTime utc)
        {
            return utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }
    }
}
