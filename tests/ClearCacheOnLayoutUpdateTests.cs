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
                if (Fault != null) throw Fault;
                return null;
            }
        }

        private static Entity Record(string uridata, string rolecode)
        {
            Entity entity = new Entity("new_layout");
            entity["new_uridata"] = uridata;
            if (rolecode != null) entity["new_hiddenrolecode"] = rolecode;
            return entity;
        }

        private static void Execute(string service, Entity target, Exception fault = null)
        {
            RemoteExecutionContext context = new RemoteExecutionContext();
            if (target != null) context.InputParameters["Target"] = target;
            ServiceContainer services = new ServiceContainer();
            services.AddService(typeof(IPluginExecutionContext), context);
            services.AddService(typeof(IOrganizationServiceFactory), new Factory { Fault = fault });
            new ClearCacheOnLayoutUpdate(service, null).Execute(services);
        }

        // Executes the plug-in against a listener on SERVICE; returns what was posted, or null.
        private static string Posted(Entity target)
        {
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(SERVICE + "/");
                listener.Start();
                var posted = listener.GetContextAsync().ContinueWith(t =>
                {
                    HttpListenerRequest request = t.Result.Request;
                    string body = new StreamReader(request.InputStream).ReadToEnd();
                    t.Result.Response.Close();
                    return request.HttpMethod + " " + request.Url.AbsolutePath + " " + body;
                });
                Execute(SERVICE, target);
                return posted.Wait(500) ? posted.Result : null;
            }
        }

        [Fact]
        public void PostsTheTaggedAddressAsJsonString()
        {
            Assert.Equal("POST /Service1.svc/clearlayoutcache/uridata/ \"https:\\/\\/contoso.crm.dynamics.com\\/XRMServices\\/2011\\/Organization.svc#RÔLE-7\"",
                Posted(Record("https://contoso.crm.dynamics.com", "RÔLE-7")));
        }

        [Theory]
        [InlineData("", "ROLE-7")]
        [InlineData("https://contoso.crm.dynamics.com", null)]
        [InlineData(null, null)]
        public void PostsNothingWithoutBothFields(string uridata, string rolecode)
        {
            Assert.Null(Posted(uridata == null ? null : Record(uridata, rolecode)));
        }

        [Fact]
        public void SwallowsAFailedPostAndFailsTheSaveOnOtherErrors()
        {
            Execute("http://127.0.0.1:1/Service1.svc", Record("https://contoso.crm.dynamics.com", "ROLE-7"));
            Assert.Equal("An error occurred in the ClearCacheOnLayoutUpdate plug-in.", Assert.Throws<InvalidPluginExecutionException>(() =>
                Execute(SERVICE, Record("", ""), new FaultException<OrganizationServiceFault>(new OrganizationServiceFault()))).Message);
            Assert.Equal("Handling custom ClearCacheOnLayoutUpdate plug-in: down", Assert.Throws<InvalidPluginExecutionException>(() =>
                Execute(SERVICE, Record("", ""), new InvalidOperationException("down"))).Message);
        }
    }
}
