/*
 * Console program that builds a client whose TLS options come from a callback, starts the
 * connection, installs callbacks that print formatted errors, and blocks until the open callback
 * releases an auto-reset event. Once released it subscribes to one event and prints each payload,
 * sends one line read from the console under the same name, and waits for a key.
 */
using System;

namespace WebSocketClientLib
{
    class SampleWebSocketClient
    {

        void Main(string[] args)
        {
            var resetevent = new System.Threading.AutoResetEvent(false);
            // The options callback is run once, inside the constructor, so the certificate file
            // beside the executing assembly is loaded before Connect is called; a missing file or
            // a wrong password throws there.
            var client = new WebSocketClient("wss://localhost:46000/SocketController", "https://origin.example", "", () =>
            {
                return new Core.Models.HttpsConnectionAdapterOptions()
                {
                    ClientCertificateRequired = true,
                    ServerCertificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\MITEVEX.pfx", "<pfx-password>"),
                    SslProtocols = System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12,
                };
            });


            Console.WriteLine("Before client.Connect():" + DateTime.Now.ToLongTimeString());
            var result = client.Connect();
            Console.WriteLine("After client.Connect() :" + DateTime.Now.ToLongTimeString());


            client.OnConnected = (r) =>
            {
                //use Core.Models.ResultExtensions.FormatErrorString to format error string
                if (r.HasError)
                {
                    Console.WriteLine(Core.Models.ResultExtensions.FormatErrorString(r));
                    return;
                }

                Console.WriteLine("Connection open " + DateTime.Now.ToLongTimeString());
                resetevent.Set();
            };

            client.OnDisConnected = (r) =>
            {
                //use Core.Models.ResultExtensions.FormatErrorString to format error string
                if (r.HasError)
                {
                    Console.WriteLine(Core.Models.ResultExtensions.FormatErrorString(r));
                    return;
                }
            };

            client.OnError = (r) =>
            {
                //use Core.Models.ResultExtensions.FormatErrorString to format error string
                if (r.HasError)
                {
                    Console.WriteLine(Core.Models.ResultExtensions.FormatErrorString(r));
                    return;
                }
            };

            // WaitOne has no timeout: if the open callback never runs, or takes its error branch
            // without calling Set, the program stays here.
            if (resetevent.WaitOne())
            {
                client.Subscribe("testevent", (r1) =>
                {
                    Console.WriteLine(r1.Data);
                });




                Console.WriteLine("Type a message to send :");
                var msgsent = Console.ReadLine();
                // The typed line is JSON-serialized into the message's data field, and the Result
                // of Send is not checked.
                client.Send("testevent", msgsent);
                // send messages only after connection is open

            }
            Console.ReadKey();
        }
    }

}
