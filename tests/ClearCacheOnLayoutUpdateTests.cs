/*
 * Drives the ClearCacheOnLayoutUpdate plug-in through a ServiceContainer holding a
 * RemoteExecutionContext and a fake service factory. Execute builds that pipeline from the given
 * fields. Posted runs it while an HttpListener on SERVICE captures the first request as "method
 * path body", and returns null when no request arrives.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Net;
using System.ServiceModel;
using Xunit;

namespace ClearCacheOnLayoutUpdate.Tests
{
    public class ClearCacheOnLayoutUpdateTests
    {
        private const string SERVICE = "http://127.0.0.1:5097/Service1.svc";

        private class Factory : IOrganizationServiceFactory
        {
            public Exception Fault;
            public IOrganizationService CreateOrganizationService(Guid? userId)
            {
                // Setting Fault makes every CreateOrganizationService call throw it; otherwise the
                // plug-in receives null as its service.
                if (Fault != null) throw Fault;
                return null;
            }
        }

        // A null uridata saves no Target; a null rolecode leaves that field out.
        private static void Execute(string service, string uridata, string rolecode, Exception fault = null)
        {
            RemoteExecutionContext context = new RemoteExecutionContext();
            Entity entity = new Entity("new_layout") { ["new_uridata"] = uridata };
            if (rolecode != null) entity["new_hiddenrolecode"] = rolecode;
            if (uridata != null) context.InputParameters["Target"] = entity;
            ServiceContainer services = new ServiceContainer();
            services.AddService(typeof(IPluginExecutionContext), context);
            services.AddService(typeof(IOrganizationServiceFactory), new Factory { Fault = fault });
            new ClearCacheOnLayoutUpdate(service, null).Execute(services);
        }

        private static string Posted(string uridata, string rolecode)
        {
            using (HttpListener listener = new HttpListener())
            {
                // HttpListener prefixes must end with a slash, so SERVICE gets one here.
                listener.Prefixes.Add(SERVICE + "/");
                listener.Start();
                var posted = listener.GetContextAsync().ContinueWith(t =>
                {
                    HttpListenerRequest request = t.Result.Request;
                    string body = new StreamReader(request.InputStream).ReadToEnd();
                    // Closing the response answers the plug-in's POST so its call can return.
                    t.Result.Response.Close();
                    return request.HttpMethod + " " + request.Url.AbsolutePath + " " + body;
                });
                Execute(SERVICE, uridata, rolecode);
                // Waits at most 500 ms, and a timeout gives null, which the tests read as "nothing
                // posted".
                return posted.Wait(500) ? posted.Result : null;
            }
        }

        [Fact]
        public void PostsTheTaggedAddressAsJsonString()
        {
            // The expected body is the address followed by /XRMServices/2011/Organization.svc, "#"
            // and the role code. It is a JSON string with each "/" written as "\/", and "Ô" stays
            // unescaped.
            Assert.Equal("POST /Service1.svc/clearlayoutcache/uridata/ \"https:\\/\\/contoso.crm.dynamics.com\\/XRMServices\\/2011\\/Organization.svc#RÔLE-7\"",
                Posted("https://contoso.crm.dynamics.com", "RÔLE-7"));
        }

        /// <summary>
        /// An empty uridata, a missing rolecode and a missing Target must each post nothing.
        /// </summary>
        [Theory]
        [InlineData("", "ROLE-7")]
        [InlineData("https://contoso.crm.dynamics.com", null)]
        [InlineData(null, "ROLE-7")]
        public void PostsNothingWithoutBothFields(string uridata, string rolecode)
        {
            Assert.Null(Posted(uridata, rolecode));
        }

        [Fact]
        public void SwallowsAFailedPostAndFailsTheSaveOnOtherErrors()
        {
            // No service is expected on port 1, and the test passes only if Execute still throws
            // nothing.
            Execute("http://127.0.0.1:1/Service1.svc", "https://contoso.crm.dynamics.com", "ROLE-7");
            // A FaultException<OrganizationServiceFault> from the factory must give a fixed
            // message, while any other exception gives a message that ends with its own.
            Assert.Equal("An error occurred in the ClearCacheOnLayoutUpdate plug-in.", Assert.Throws<InvalidPluginExecutionException>(() =>
                Execute(SERVICE, "", "", new FaultException<OrganizationServiceFault>(new OrganizationServiceFault()))).Message);
            Assert.Equal("Handling custom ClearCacheOnLayoutUpdate plug-in: down", Assert.Throws<InvalidPluginExecutionException>(() =>
                Execute(SERVICE, "", "", new InvalidOperationException("down"))).Message);
        }
    }
}
