// Stand-in for the customer portal's Service1.svc: takes the POSTs to clearlayoutcache/uridata/,
// prints the address that it is asked to clear, and answers it back as JSON.
using System;
using System.Net;
using System.Runtime.Serialization.Json;

namespace ClearCacheService
{
    class Program
    {
        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/Service1.svc/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix);
            string path = new Uri(prefix).AbsolutePath + "clearlayoutcache/uridata/";
            DataContractJsonSerializer ds = new DataContractJsonSerializer(typeof(String));
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == path)
                {
                    string uridata = (string)ds.ReadObject(context.Request.InputStream);
                    Console.WriteLine("Clear layout cache: " + uridata);
                    context.Response.ContentType = "application/json";
                    ds.WriteObject(context.Response.OutputStream, uridata);
                }
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }
    }
}
