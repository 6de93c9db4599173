using System.Collections.Generic;
using System.IO;
using System.Linq;
using nsoftware.CloudMail;
using Xunit;

namespace CloudMail.Tests
{
    /// <summary>
    /// The Gmail component against the Gmail API stand-in, which the component reaches through its Proxy setting
    /// (CONNECT gmail.googleapis.com:443, then TLS with the test certificate). The stand-in's mailbox starts with
    /// six messages, one in spam and one with an attachment; it accepts the access token given here.
    /// </summary>
    public class GmailTests
    {
        const string Token = "ya29.a0-test-access-token";

        static StandIn Server() => new StandIn("gmail_server.py", "--token " + Token);

        static Gmail Client(StandIn server, bool acceptCertificate = true)
        {
            var gmail = new Gmail { Authorization = "Bearer " + Token };
            gmail.Proxy.Server = "127.0.0.1";
            gmail.Proxy.Port = server.Port;
            gmail.SSLServerAuthentication += (s, e) => e.Accept = acceptCertificate;
            return gmail;
        }

        static string Id(Gmail gmail, string subject) => gmail.Messages.First(m => m.Subject == subject).Id;

        [Fact]
        public void ReadListsPageByPageAndFetchesAMessageWithItsPartsAndAttachment()
        {
            using (var server = Server())
            using (var gmail = Client(server))
            {
                gmail.GetProfile();
                Assert.Equal(6, gmail.MessageCount);

                gmail.Config("MessagePageSize=2");
                var pages = new List<int>();
                do
                {
                    gmail.ListMessages();
                    pages.Add(gmail.Messages.Count);
                } while (gmail.NextPageToken != "");
                Assert.Equal(new[] { 2, 4, 5 }, pages);
                Assert.Equal(new[] { "Re: Quarterly report", "Project plan", "Grüße aus Köln", "Figures attached", "Quarterly report" }, gmail.Messages.Select(m => m.Subject));

                var parts = new List<string>();
                gmail.MessagePart += (s, e) => parts.Add(e.Id);
                var id = Id(gmail, "Figures attached");
                gmail.FetchMessage(id);
                var message = gmail.Messages[0];
                Assert.Equal(new[] { id, "Bob Stone <bob@example.com>", "carol@example.com", "INBOX,Label_2" }, new[] { message.Id, message.From, message.Cc, message.Labels });
                Assert.Contains(gmail.MessageHeaders, h => h.Field == "Message-ID" && h.Value == "<figures-2@example.com>");
                Assert.Equal(new[] { "0", "0.0", "0.1", "1" }, gmail.MessageParts.Select(p => p.Id));
                Assert.Equal(parts, gmail.MessageParts.Select(p => p.Id));
                Assert.Equal("The figures are in the attached file.\r\n", gmail.MessageParts[1].Data);
                Assert.Equal("text/html", gmail.MessageParts[2].ContentType);

                var attachment = gmail.MessageParts[3];
                Assert.Equal(new[] { "figures.csv", "text/csv" }, new[] { attachment.Filename, attachment.ContentType });
                gmail.FetchAttachment(id, attachment.AttachmentId);
                Assert.Equal("region,total\nnorth,120\nsouth,95\n", gmail.AttachmentData);

                gmail.FetchMessage(Id(gmail, "Project plan"));
                var figures = gmail.Messages.Select(m => m.Id).ToList().IndexOf(id);
                gmail.SelectedMessage = figures;
                gmail.SelectedMessage = 0;
                gmail.SelectedMessage = figures;
                Assert.Contains(gmail.MessageHeaders, h => h.Field == "Message-ID" && h.Value == "<figures-2@example.com>");
                Assert.Equal(new[] { "0", "0.0", "0.1", "1" }, gmail.MessageParts.Select(p => p.Id));
            }
        }

        [Fact]
        public void SendComposesTheMessageWithItsAttachmentAndDraftsAndImportFollow()
        {
            using (var server = Server())
            using (var gmail = Client(server))
            {
                var file = Path.Combine(server.Files.Folder, "plan.txt");
                File.WriteAllText(file, "step one\nstep two\n");
                gmail.MessageFrom = "me@example.com";
                gmail.MessageTo = "ann@example.com";
                gmail.MessageCc = "bob@example.com";
                gmail.MessageSubject = "Plan für Köln";
                gmail.MessageBodyContent = "Grüße, the plan is attached.";
                gmail.MessageAttachments = file;
                gmail.SendMessage();

                gmail.Search("subject:plan has:attachment");
                var sent = gmail.Messages.Single();
                Assert.Equal(new[] { "Plan für Köln", "ann@example.com", "bob@example.com", "SENT", "Grüße, the plan is attached." },
                    new[] { sent.Subject, sent.To, sent.Cc, sent.Labels, sent.Snippet });
                gmail.FetchMessage(sent.Id);
                Assert.Equal(new[] { "text/plain", "text/plain" }, gmail.MessageParts.Select(p => p.ContentType));
                Assert.Equal("plan.txt", gmail.MessageParts[1].Filename);
                gmail.FetchAttachment(sent.Id, gmail.MessageParts[1].AttachmentId);
                Assert.Equal("step one\nstep two\n", gmail.AttachmentData);

                gmail.MessageAttachments = "";
                gmail.MessageBodyContentType = "html";
                gmail.MessageBodyContent = "<p>First <b>draft</b></p>";
                gmail.MessageSubject = "Draft to send";
                gmail.CreateDraft();
                var toSend = gmail.Messages[0].Id;
                gmail.MessageSubject = "Draft to delete";
                gmail.CreateDraft();
                var toDelete = gmail.Messages[0].Id;
                gmail.ListDrafts();
                Assert.Equal(new[] { toDelete, toSend }, gmail.Messages.Select(m => m.Id));
                Assert.Equal(new[] { "Draft to delete", "Draft to send" }, gmail.Messages.Select(m => m.Subject));
                Assert.Equal("text/html", gmail.MessageParts.Single().ContentType);
                gmail.SendDraft(toSend);
                gmail.DeleteDraft(toDelete);
                gmail.ListDrafts();
                Assert.Empty(gmail.Messages);
                gmail.Search("in:sent subject:draft");
                Assert.Equal("Draft to send", gmail.Messages.Single().Subject);

                gmail.MessageSubject = "Imported note";
                gmail.ImportMessage();
                gmail.Search("subject:imported");
                Assert.Equal("INBOX,UNREAD", gmail.Messages.Single().Labels);
            }
        }

        [Fact]
        public void OrganiseTrashesUntrashesDeletesAndChangesLabels()
        {
            using (var server = Server())
            using (var gmail = Client(server))
            {
                gmail.ListMessages();
                var plan = Id(gmail, "Project plan");
                var report = Id(gmail, "Quarterly report");
                var figures = Id(gmail, "Figures attached");

                gmail.AddLabels(plan, "Receipts;starred");
                gmail.RemoveLabels(plan, "Work;INBOX");
                gmail.FetchMessage(plan);
                Assert.Equal("Label_2,STARRED", gmail.Messages[0].Labels);

                gmail.TrashMessage(report);
                gmail.ListMessages();
                Assert.DoesNotContain(report, gmail.Messages.Select(m => m.Id));
                gmail.Search("in:trash");
                Assert.Equal(report, gmail.Messages.Single().Id);
                gmail.UntrashMessage(report);
                gmail.ListMessages();
                Assert.Contains(report, gmail.Messages.Select(m => m.Id));

                gmail.BatchDeleteMessages(report + ";" + figures);
                Assert.DoesNotContain(gmail.Messages, m => m.Id == report || m.Id == figures);
                gmail.GetProfile();
                Assert.Equal(4, gmail.MessageCount);
                gmail.ListMessages();
                Assert.DoesNotContain(gmail.Messages, m => m.Id == report || m.Id == figures);
            }
        }

        [Fact]
        public void FailuresRaiseCloudMailException()
        {
            using (var server = Server())
            {
                using (var gmail = Client(server))
                {
                    Assert.Equal(1301, Assert.Throws<CloudMailException>(() => gmail.FetchMessage("")).Code);
                    Assert.Equal(1301, Assert.Throws<CloudMailException>(() => gmail.TrashMessage("")).Code);
                    gmail.ListMessages();
                    Assert.Equal(1301, Assert.Throws<CloudMailException>(() => gmail.AddLabels(gmail.Messages[0].Id, "No such label")).Code);

                    gmail.Authorization = "Bearer expired";
                    var denied = Assert.Throws<CloudMailException>(() => gmail.GetProfile());
                    Assert.Equal(151, denied.Code);
                    Assert.Contains("401", denied.Message);
                }
                using (var gmail = Client(server, acceptCertificate: false))
                {
                    Assert.Throws<CloudMailException>(() => gmail.GetProfile());
                }
            }
        }
    }
}
