using System;
using System.Linq;
using nsoftware.CloudMail;

// Gets a token with the Oauth component, then lists and sends Gmail messages with the Gmail component.
// usage: Example <token URL> <client id> <client secret> <Gmail proxy host> <Gmail proxy port>
// (the servers' certificates are accepted as they come: run it against the stand-ins only; see run.sh)
static class Program
{
    static void Main(string[] args)
    {
        var oauth = new Oauth { ClientId = args[1], ClientSecret = args[2], ServerTokenURL = args[0], GrantType = OauthGrantTypes.ogtClientCredentials };
        oauth.SSLServerAuthentication += (s, e) => e.Accept = true;
        var authorization = oauth.GetAuthorization();
        Console.WriteLine("token: " + oauth.AccessToken);

        var gmail = new Gmail { Authorization = authorization };
        gmail.Proxy.Server = args[3];
        gmail.Proxy.Port = int.Parse(args[4]);
        gmail.SSLServerAuthentication += (s, e) => e.Accept = true;
        gmail.ListMessages();
        foreach (var message in gmail.Messages)
            Console.WriteLine($"{message.Id}  {message.From}  {message.Subject}");

        gmail.MessageFrom = "me@example.com";
        gmail.MessageTo = "ann@example.com";
        gmail.MessageSubject = "Hello from the example";
        gmail.MessageBodyContent = "Sent through the Gmail component.";
        gmail.SendMessage();
        gmail.Search("subject:\"Hello from the example\"");
        Console.WriteLine("sent and found: " + gmail.Messages.Single().Subject);
    }
}
