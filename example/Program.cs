// Stands in for Dynamics: saves one record and runs the plug-in on it, as the event pipeline does for a step.
using Microsoft.Xrm.Sdk;
using System;
using System.ComponentModel.Design;

namespace ClearCacheOnLayoutUpdate.Example
{
    class Program
    {
        class Factory : IOrganizationServiceFactory
        {
            public IOrganizationService CreateOrganizationService(Guid? userId)
            {
                return null;
            }
        }

        // Arguments: <organization address> <role code> <service address>
        static void Main(string[] args)
        {
            Entity record = new Entity("new_layout");
            record["new_uridata"] = args[0];
            record["new_hiddenrolecode"] = args[1];
            RemoteExecutionContext context = new RemoteExecutionContext { MessageName = "Update" };
            context.InputParameters["Target"] = record;
            ServiceContainer services = new ServiceContainer();
            services.AddService(typeof(IPluginExecutionContext), context);
            services.AddService(typeof(IOrganizationServiceFactory), new Factory());
            new ClearCacheOnLayoutUpdate(args[2], null).Execute(services);
            Console.WriteLine("Saved new_layout " + args[0] + " " + args[1]);
        }
    }
}
