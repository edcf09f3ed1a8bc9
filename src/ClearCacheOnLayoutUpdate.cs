/*
 * Posts a cache-clearing request to an external web service when a record with layout data reaches
 * this plug-in step. Execute reads the Target entity, and only when its new_uridata value is
 * non-empty and new_hiddenrolecode is present does it build an address string from them, serialize
 * it as JSON and POST it. The service base address comes from the unsecure step configuration, or
 * the field default if that is not set. Failures of the web call are caught inside; other errors
 * are rethrown as InvalidPluginExecutionException.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Text;  
using System.IO;  
using System.Net; 
using System.Runtime.Serialization.Json;
using System.ServiceModel;

namespace ClearCacheOnLayoutUpdate
{
    public  class ClearCacheOnLayoutUpdate : IPlugin
    {
        /// <summary>
        /// Key under which the platform puts the record being created or updated in
        /// InputParameters.
        /// </summary>
        private const string TARGET_STRING = "Target";
        private const string FAULT_INFORMATION_MSG = "An error occurred in the ClearCacheOnLayoutUpdate plug-in.";
        /// <summary>
        /// {0} receives the message of the caught exception.
        /// </summary>
        private const string CUSTOM_ERROR_MSG = "Handling custom ClearCacheOnLayoutUpdate plug-in: {0}";
        /// <summary>
        /// Used unless the constructor is given a non-empty unsecure configuration; the request
        /// path is appended directly, so a base ending in a slash gives a double slash.
        /// </summary>
        private readonly string serviceAddress = "https://customer-portal.example/Service1.svc";

        public ClearCacheOnLayoutUpdate()
        {
        }

        // Dynamics hands the step's configurations here; the unsecure one, where set, is the service's base address.
        public ClearCacheOnLayoutUpdate(string unsecureConfig, string secureConfig)
        {
            // A null or empty configuration keeps the default address.
            if (!string.IsNullOrEmpty(unsecureConfig))
                serviceAddress = unsecureConfig;
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

           
            // Messages whose Target is not an Entity, such as an entity reference, fall through,
            // and the plug-in does nothing.
            if (context.InputParameters.Contains(TARGET_STRING) && (context.InputParameters)[TARGET_STRING] is Entity)
            {
                Entity entity = (Entity)((context.InputParameters)[TARGET_STRING]);
                try
                {
                    IOrganizationServiceFactory serviceFactory =(IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                    // Both attributes must be in the submitted Target itself, so an update that
                    // changes neither, or clears new_uridata to null or empty, sends nothing; an
                    // empty new_hiddenrolecode is accepted and gives an empty fragment.
                    if (entity.Attributes.Contains("new_uridata") && (entity.Attributes)["new_uridata"] != null && Convert.ToString((entity.Attributes)["new_uridata"]) != "" && entity.Attributes.Contains("new_hiddenrolecode") && (entity.Attributes)["new_hiddenrolecode"] != null)
                    {

                        string new_uridata_value =Convert.ToString( (entity.Attributes)["new_uridata"]);
                        string new_hiddenrolecode_value =Convert.ToString( (entity.Attributes)["new_hiddenrolecode"]);

                        string uridata = new_uridata_value + "/XRMServices/2011/Organization.svc#" + new_hiddenrolecode_value;


                        
                        // Serializing as typeof(String) produces a quoted JSON string literal with
                        // special characters escaped, and that literal is the whole request body.
                        MemoryStream stream = new MemoryStream();  
                        DataContractJsonSerializer ds = new DataContractJsonSerializer(typeof(String));  
                        ds.WriteObject(stream, uridata);  
                        // Rewinds past the bytes just written; without this, ReadToEnd would
                        // return an empty string.
                        stream.Position = 0;  
                        StreamReader sr = new StreamReader(stream);
                        var json =  sr.ReadToEnd(); 

                        string result="";

                        try{
                            string URI = serviceAddress  +"/clearlayoutcache/uridata/";
                            HttpWebRequest httpWReq = (HttpWebRequest)HttpWebRequest.Create(new Uri(URI));  
                            httpWReq.Accept = "application/json";
                            httpWReq.ContentType = "application/json";
                            httpWReq.Method = "POST";  
                            httpWReq.KeepAlive = false;  
                            UTF8Encoding encoding = new UTF8Encoding();  
                            byte[] data = encoding.GetBytes(json);  
                            Stream newStream = httpWReq.GetRequestStream();  
                            try
                            {
                                // Send the data.  
                                newStream.Write(data, 0, data.Length);  
                            }
                            finally
                            {
                                // Closing the request stream completes the body before GetResponse
                                // sends the request and waits for the reply.
                                newStream.Close();  
                            }
                            // A non-success status code makes GetResponse throw a WebException,
                            // which goes to the inner catch.
                            WebResponse webResponse = httpWReq.GetResponse();  
                            using (webResponse)
                            {
                                Stream stream1 = webResponse.GetResponseStream();  
                                StreamReader sr1 = new StreamReader(stream1);  
                                result =  sr1.ReadToEnd();  
                            }

                    }catch(Exception ex){
                        // Any failure of the web call ends here, so an unreachable service does
                        // not fail the record operation.
                        result = ex.Message;
                    }
                    }

                }
                catch (FaultException<OrganizationServiceFault> e)
                {
                    // Organization service faults get the fixed message, and the original is kept
                    // as the inner exception.
                    throw new InvalidPluginExecutionException(FAULT_INFORMATION_MSG, e);
                }
                catch (Exception e)
                {
                    throw new InvalidPluginExecutionException(string.Format(CUSTOM_ERROR_MSG, e.Message), e);
                }
            }

        }
    }
}
