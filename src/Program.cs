/*
 * Reads a folder path from the "chemin" app setting, turns every .xml file in that folder into an
 * EmailInformations object and sends it as an email over SMTP. ProcessDirectory passes each file
 * to ProcessFile. ProcessFile parses the file with CreateObject, sends it with SendEmail, and
 * renames it to .archive only when the send succeeds. Status goes to the console, and an error on
 * one file is caught so the rest still run. The SMTP host and the Bcc list come from the "smtp"
 * and "emails" settings.
 */
using System;
using System.Linq;
using System.Configuration;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using System.Net.Mail;

namespace Email_Manager_Windows_Service.console
{
    class Program
    {
        static void Main(string[] args)
        {
            job();
        }

        //job
        static void job()
        {
            String pPath = ConfigurationManager.AppSettings["chemin"];

            //check si chemin correct
            if (String.IsNullOrEmpty(pPath))
            {
                Console.WriteLine("Chemin vide");
                return;
            }

            //check si le dossier existe
            else if (Directory.Exists(pPath))
            {
                ProcessDirectory(pPath);
            }
            else
            {
                Console.WriteLine("Chemin n'existe pas");
            }
        }
        public static void ProcessDirectory(string targetDirectory)
        {
            string[] fileEntries = Directory.GetFiles(targetDirectory, "*.xml");
            // Only files directly in the folder match, because subfolders are not searched; an
            // empty folder prints a message and stops.
            if (fileEntries.Count() == 0)
            {
                Console.WriteLine("Pas de fichier trouvé...");
                return;
            }

            foreach (string fileName in fileEntries)
            {
                Console.WriteLine("Début du traitement de " + fileName);
                ProcessFile(fileName);

            }
        }

        public static void ProcessFile(string path)
        {
            try
            {
                EmailInformations emailInfos = new EmailInformations();
                // Lines are joined with single spaces, so line breaks in the XML, including inside
                // Content, reach the message as spaces. Any read or parse error falls to the catch
                // below.
                emailInfos = (EmailInformations)CreateObject(string.Join(" ", System.IO.File.ReadAllLines(path)), emailInfos);

                if (SendEmail(emailInfos.To, emailInfos.Title, emailInfos.Content))
                {
                    // Overwrite is true, so an existing .archive of the same name is replaced. A
                    // file whose send fails keeps its .xml extension and is picked up again on the
                    // next run.
                    System.IO.File.Move(path, Path.ChangeExtension(path, ".archive"), true);
                    Console.WriteLine("Mail envoyé '{0}'.", path);
                }
                else
                {
                    Console.WriteLine("Mail non envoyé '{0}'.", path);
                }
            }
            catch
            {
                Console.WriteLine("Erreur sur le fichier  : '{0}'.", path);
            }

        }

        public static object CreateObject(string XMLString, object YourClassObject)
        {
            XmlSerializer xs = new XmlSerializer(YourClassObject.GetType());
            // A document containing a DTD throws instead of being parsed, and no external
            // resources are resolved.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(XMLString), settings))
            {
                // The passed instance only supplies the type; the returned object is newly built
                // from the XML.
                YourClassObject = xs.Deserialize(reader);
            }
            return YourClassObject;
        }


        public static bool SendEmail(string to, string title, string content)
        {
            try
            {

                using MailMessage mail = new MailMessage();
                mail.From = new MailAddress("sender@mail.example");

                using SmtpClient smtpServer = new SmtpClient();

                smtpServer.Port = 587;
                smtpServer.EnableSsl = true;
                smtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;
                smtpServer.UseDefaultCredentials = false;

                // The sender address is also used as the SMTP user name.
                smtpServer.Credentials = new NetworkCredential(mail.From.Address, "<SMTP_PASSWORD>");

                smtpServer.Host = ConfigurationManager.AppSettings["smtp"];

                //Add the TO mail addresses


                string[] tos = to.Split(';', StringSplitOptions.RemoveEmptyEntries);

                // Empty entries, such as from a trailing ";", are skipped; a bad address throws, and the
                // whole send returns false.
                for (int i = 0; i < tos.Count(); i++)
                {
                    mail.To.Add(new MailAddress(tos[i]));
                }

                // A missing "emails" key throws here and the mail is not sent.
                String[] cciList = ConfigurationManager.AppSettings["emails"].Split(';', StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < cciList.Count(); i++)
                {
                    mail.Bcc.Add(new MailAddress(cciList[i]));
                }


                // Content is sent as HTML, so it is read as markup rather than plain text.
                mail.IsBodyHtml = true;
                mail.Body = content;
                mail.Subject = title;

                smtpServer.Send(mail);
                return true;
            }
            catch
            {
                // Any failure, including a rejected SMTP send, becomes false with no reason
                // logged.
                return false;
            }
        }


    }


    /// <summary>
    /// With XmlSerializer defaults, a file needs a root EmailInformations element with To, Title
    /// and Content children. To holds semicolon-separated addresses.
    /// </summary>
    public class EmailInformations
    {
        public string To { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
    }
}
