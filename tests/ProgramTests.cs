/*
 * Tests Program.dll end to end against a stub SMTP server. The SmtpStandIn fixture starts the stub
 * once for the test class, and each test writes XML requests into a temp folder. Run then rewrites
 * Program.dll.config to point chemin at that folder and runs the program. The asserts check its
 * printed messages, the files left in the folder and the mails the stub stored. Take empties the
 * stub's new folder after reading it, so each test sees only its own mails, and Run overwrites one
 * shared config file, so runs must not overlap.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Email_Manager_Windows_Service.console.Tests
{
    // Runs stubs/smtp-server on a temp folder for the tests, and stops it at the end.
    public class SmtpStandIn : IDisposable
    {
        /// <summary>
        /// Temp folder given to the stub as its only argument; Take reads mails from its new
        /// subfolder and Run points SSL_CERT_FILE at its cert.pem.
        /// </summary>
        public string Folder = Directory.CreateTempSubdirectory().FullName;
        Process server;

        public SmtpStandIn()
        {
            server = Process.Start(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/smtp-server"), Folder);
            for (int i = 0; ; i++)
            {
                try { new TcpClient("127.0.0.1", 587).Dispose(); return; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        // The mails kept since the last call, which are then removed.
        public string[] Take()
        {
            string[] files = Directory.GetFiles(Path.Combine(Folder, "new"));
            string[] mails = files.Select(File.ReadAllText).ToArray();
            foreach (string file in files) File.Delete(file);
            return mails;
        }

        public void Dispose()
        {
            // Kills the whole process tree before the folder it writes into is deleted.
            server.Kill(true);
            server.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// The fixture is built once for the class, so every test shares one server and its stored
    /// mails.
    /// </summary>
    public class ProgramTests : IClassFixture<SmtpStandIn>
    {
        SmtpStandIn stub;

        public ProgramTests(SmtpStandIn stub)
        {
            this.stub = stub;
        }

        // Runs Program.dll as a user would, with "chemin" (none if null), and returns what it prints.
        string Run(string chemin)
        {
            string dir = AppContext.BaseDirectory;
            // Omitting chemin when null lets a test reach the empty-path message; emails supplies
            // the copy address and smtp the host.
            File.WriteAllText(Path.Combine(dir, "Program.dll.config"), "<configuration><appSettings>"
                + (chemin == null ? "" : "<add key=\"chemin\" value=\"" + chemin + "\" />")
                + "<add key=\"emails\" value=\"copies@mail.example\" /><add key=\"smtp\" value=\"localhost\" />"
                + "</appSettings></configuration>");
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "Program.dll") { WorkingDirectory = dir, RedirectStandardOutput = true };
            start.Environment["SSL_CERT_FILE"] = Path.Combine(stub.Folder, "cert.pem");
            using (Process program = Process.Start(start))
            {
                // Reading output to the end before WaitForExit keeps a full pipe from stalling the
                // child.
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return output;
            }
        }

        static string Request(string folder, string name, string to, string title)
        {
            string path = Path.Combine(folder, name + ".xml");
            // To and Title go in unescaped, while Content holds escaped markup that parses to
            // <p>title</p>.
            File.WriteAllText(path, "<EmailInformations><To>" + to + "</To><Title>" + title
                + "</Title><Content>&lt;p&gt;" + title + "&lt;/p&gt;</Content></EmailInformations>");
            return path;
        }

        static string Header(string mail, string name)
        {
            // TrimEnd drops the trailing \r of CRLF lines; First throws if the header is absent.
            return mail.Split('\n').First(line => line.StartsWith(name + ": ")).TrimEnd();
        }

        [Fact]
        public void SendsEachRequestWithCopiesAndArchivesIt()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            Request(folder, "a", "alice@mail.example;bob@mail.example", "Bonjour Alice");
            Request(folder, "b", "carol@mail.example", "Bonjour Carol");

            string output = Run(folder);

            // Splitting on the message and subtracting one counts its occurrences: two here, one
            // per request.
            Assert.Equal(2, output.Split("Mail envoyé").Length - 1);
            Assert.Equal(new[] { "a.archive", "b.archive" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
            // Sorting by subject puts Bonjour Alice before Bonjour Carol, so mails[1] is Carol's.
            string[] mails = stub.Take().OrderBy(mail => Header(mail, "Subject")).ToArray();
            Assert.Equal(new[] { "To: alice@mail.example, bob@mail.example", "To: carol@mail.example" }, mails.Select(mail => Header(mail, "To")));
            // The copies address from the emails setting appears after each request's recipients
            // in X-RcptTo but not in To.
            Assert.Equal(new[] { "X-RcptTo: alice@mail.example, bob@mail.example, copies@mail.example", "X-RcptTo: carol@mail.example, copies@mail.example" },
                mails.Select(mail => Header(mail, "X-RcptTo")));
            Assert.Equal("Subject: Bonjour Carol", Header(mails[1], "Subject"));
            Assert.Contains("<p>Bonjour Carol</p>", mails[1]);
        }

        [Fact]
        public void ArchivesOverAnOlderArchiveInAFolderNamedXml()
        {
            // The folder's name starts with envois.xml, yet only the .xml files inside it are
            // treated as requests.
            string folder = Directory.CreateTempSubdirectory("envois.xml").FullName;
            File.WriteAllText(Path.Combine(folder, "c.archive"), "ancien");
            Request(folder, "c", "dave@mail.example", "Encore");

            string output = Run(folder);

            Assert.Contains("Mail envoyé", output);
            // The older c.archive is replaced, not kept beside a second archive.
            Assert.Equal(new[] { "c.archive" }, Directory.GetFiles(folder).Select(Path.GetFileName));
            Assert.Contains("Encore", File.ReadAllText(Path.Combine(folder, "c.archive")));
            Assert.Single(stub.Take());
        }

        [Fact]
        public void ReportsEachOutcome()
        {
            Assert.Contains("Chemin vide", Run(null));
            Assert.Contains("Chemin n'existe pas", Run(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())));
            string folder = Directory.CreateTempSubdirectory().FullName;
            Assert.Contains("Pas de fichier trouvé...", Run(folder));

            string broken = Path.Combine(folder, "casse.xml");
            File.WriteAllText(broken, "pas du xml");
            string unknown = Request(folder, "inconnu", "pas une adresse", "Perdu");
            string output = Run(folder);

            // The expected text must match exactly, including the double space before the colon.
            Assert.Contains("Erreur sur le fichier  : '" + broken + "'.", output);
            Assert.Contains("Mail non envoyé '" + unknown + "'.", output);
            // Both failing requests stay as .xml files, neither archived nor sent.
            Assert.Equal(2, Directory.GetFiles(folder, "*.xml").Length);
            Assert.Empty(stub.Take());
        }
    }
}
