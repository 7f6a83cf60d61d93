using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

using Configuration = System.Configuration;
using Diagnostics = System.Diagnostics;
using Text = System.Text;
using Web = System.Web;

namespace GartaNix
{
    /// <summary>
    /// This is a sample client to demonstrate how to use the Ulrich's Data Web Service.
    /// 
    /// Sample usage:
    /// 
    /// GartaNix -u username -p password [-f outputfile] [{recordfilters} true|false]
    ///
    /// username: Your Ulrich's Data Service license username
    /// password: Your Ulrich's Data Service license password
    /// outputfile: File to write records to.
    /// If no outputfile is specified, the records are written to the console.
    /// recordfilters: These are the supported filters and their corresponding flag for including them
    /// in the command line -
    ///     -fa =  FilterActive
    ///     -fas = FilterAcademicScholarly
    ///     -fr =  FilterRefereed
    ///     -fee = FilterElectronicEdition
    /// Any record filters not specified are "false" by default.
    /// 
    /// Example usage:
    /// 
    /// GartaNix -u ouruser -p ourpassword 
    /// GartaNix -u ouruser -p ourpassword -f testoutput.xml
    /// GartaNix -u ouruser -p ourpassword -f testoutput.xml -fee true
    /// GartaNix -u ouruser -p ourpassword -f testoutput.xml -fa false -fr true -fas false -fee true
    /// 
    /// If an output file is not specified, the records will be written to the console.
    ///
    /// To determine the various filters that can be applied to your query, run the "All Records"
    /// query online on the web service's test page and fill in the query
    /// for your purposes.  By supplying your WebServicePassPhrase, you can print the flags out for
    /// any filters that were applied in the query.
    /// 
    /// Note: You should not call LogOn more than once every few minutes, and you should not call 
    /// RequestReportToken more than once per night.  A service like this should be used to pull
    /// Ulrich's records into a local cache once a week or month and then the pages should be requested
    /// from the local cache - not directly from the Ulrich's webserver.
    /// </summary>
    class Program
    {
        #region Member Variables


        private string username = null;
        private string password = null;
        private string outputFilePath = null;
        private bool filterActive = false;
        private bool filterAcademicScholarly = false;
        private bool filterRefereed = false;
        private bool filterElectronicEdition = false;

        private string sessionToken = null;
        private string reportToken = null;
        /// <summary>
        /// null means no RequestReportToken response has yet yielded a page count.
        /// </summary>
        private int? numberOfPages = null;  //Save this off in case we fail partially through a pull.

        private string lastWebServiceError = null;

        private string versionNumberApi             = "1";  //Current version number for request fields.
        private string versionNumberLogOn           = "1";  //Current version number for LogOn/LogOff fields.
        private string versionNumberRequestReportToken = "1";  //Current version number for RequestReportToken fields.
        private string versionNumberRequestPagedData = "1";  //Current version number for RequestPagedData fields.

        private bool writeToFile = false; //Used to determine where to put updates.

        /// <summary>
        /// Attempts run back to back with no delay between them.
        /// </summary>
        private const int logonAttempts = 3;  // The maximum number of times to attempt logging on in the client.
        private const int pageRequestAttempts = 5; // The maximum number of times we should try to get one page.
        /// <summary>
        /// This is applied both as a TimeSpan and as 4 * 1000 = 4000 ms in Thread.Sleep.
        /// </summary>
        private const int secondsToWaitForCallLimit = 4; // We should always wait for a couple of seconds to make another call after the first attempt
                                                 // fails due to being called too soon.

        private const string usageMessage = "Usage: \r\n\r\n"
            + "GartaNix -u username -p password [-f outputfile] [{recordfilters} true|false]\r\n\r\n"
            + "username: Your Ulrich's XML Data Service license username\r\n"
            + "password: Your Ulrich's XML Data Service license username\r\n"
            + "outputfile: File to write records to.\r\n"
            + "If no outputfile is specified, the XMl output will be written to the console.\r\n"
            + "recordfilters: the filters are:\r\n"
            + "    -fa =  FilterActive\r\n"
            + "    -fas = FilterAcademicScholarly\r\n"
            + "    -fr =  FilterRefereed\r\n"
            + "    -fee = FilterElectronicEdition\r\n"
            + "Any record filters not specified are \"false\" by default.\r\n\r\n"
            + "Examples:\r\n\r\n"
            + "GartaNix -u ouruser -p ourpassword \r\n"
            + "GartaNix -u ouruser -p ourpassword -f testoutput.xml\r\n"
            + "GartaNix -u ouruser -p ourpassword -f testoutput.xml -fee true\r\n"
            + "GartaNix -u ouruser -p ourpassword -f testoutput.xml -fa false -fr true -fas false -fee true\r\n";

        // This is the list of command line arguments we take.
        private List<string> Args = new List<string>(6);
        #endregion

        public static class CommandLineOptions
        {
            public static string Username = "-u";
            public static string Password = "-p";
            public static string OutputFilePath = "-f";
            public static string FilterActive = "-fa";
            public static string FilterAcademicScholarly = "-fas";
            public static string FilterRefereed = "-fr";
            public static string FilterElectronicEdition = "-fee";
        }

        public static class ConsoleErrors
        {
            public static string NoUsername = "No username specified.";
            public static string NoPassword = "No password specified.";
            public static string UnableToCreateOutputFile = "Unable to create output file: {0}";
            public static string UnableToWriteToOutputFile = "Unable to write to output file: {0}";
            public static string LogOnFailed = "{0} LogOn attempts failed, quitting logon.  Last message was: {1}";
            public static string RequestReportTokenFailed = "Failed to retrieve report token.  Last message was: {0}";
            public static string RequestPagedDataFailed = "Failed to retrieve page #{0}.  Last message was: {1}";
        }

        public static class ApiErrors
        {
            public static string AccessDeniedOnLogOn = "Access Denied for that username and password.";
            public static string AccessDenied = "Access Denied.";
            public static string InvalidXml = "Did not get a well-formed XML package from that request.";
            public static string InvalidSessionToken = "Invalid session token returned from LogOn call.";
            public static string NoSessionToken = "No session token returned from LogOn call.";
            public static string CallLimitExceeded = "Called API too fast and got throttle message.";
            public static string InvalidReportToken = "Invalid report token returned from RequestReportToken call.";
            public static string NoReportToken = "No session token returned from RequestReportToken call.";
            public static string InvalidNumberOfPages = "Invalid number of pages returned from RequestReportToken call.";
            public static string EmptyPageData = "No valid records returned from RequestPagedData call.";

        }

        public static class SoapExceptions
        {
            public static string AccessDenied = "AccessDenied";
            public static string CallLimitExceeded = "CallLimitExceeded";
        }

        public static class XmlSnippets
        {
            public static string Utf16Declaration = "<?xml version=\"1.0\" encoding=\"utf-16\"?>";
            public static string PeltalorDataRecordsOpenTag = "<PeltalorDataRecords>";
            public static string PeltalorDataRecordsCloseTag = "</PeltalorDataRecords>";

            // Formatter 0 - versionNumberApi
            // Formatter 1 - username
            // Formatter 2 - password
            // Formatter 3 - versionNumberLogOn
            public static string LogOn = @"<?xml version=""1.0"" encoding=""utf-16""?> 
                <ApiCallData>        
                       <Version>{0}</Version>          
                       <Api>LogOn</Api>        
                       <AuthenticationData>        
                               <UserName>{1}</UserName>        
                               <Password>{2}</Password>        
                               <Version>{3}</Version>          
                       </AuthenticationData>        
                </ApiCallData>
            ";

            // Formatter 0 - versionNumberApi
            // Formatter 1 - sessionToken
            // Formatter 2 - filterActive
            // Formatter 3 - filterAcademicScholarly
            // Formatter 4 - filterRefereed
            // Formatter 5 - filterElectronicEdition
            // Formatter 6 - versionNumberRequestReportToken
            public static string RequestReportToken = @"<?xml version=""1.0"" encoding=""utf-16""?> 
		        <ApiCallData> 
			        <Version>{0}</Version>  
			        <Api>RequestReportToken</Api> 
			        <Token>{1}</Token>				
			        <RequestReportToken> 
				        <FilterActive>{2}</FilterActive>
				        <FilterAcademicScholarly>{3}</FilterAcademicScholarly>        
				        <FilterRefereed>{4}</FilterRefereed> 
				        <FilterElectronicEdition>{5}</FilterElectronicEdition>    
				        <Version>{6}</Version>  
			        </RequestReportToken> 
		        </ApiCallData>
            ";

            // Formatter 0 - versionNumberApi
            // Formatter 1 - sessionToken
            // Formatter 2 - reportToken
            // Formatter 3 - pageNumber (integer)
            // Formatter 4 - versionNumberRequestPagedData
            public static string RequestPagedData = @"<?xml version=""1.0"" encoding=""utf-16""?> 
		        <ApiCallData> 
			        <Version>{0}</Version>  
			        <Api>RequestPagedData</Api> 
			        <Token>{1}</Token>				
			        <RequestPagedData> 
				        <ReportToken>{2}</ReportToken>	
				        <PageNumber>{3}</PageNumber> 
				        <Version>{4}</Version>  
			        </RequestPagedData> 
		        </ApiCallData>
            ";

            // Formatter 0 - versionNumberApi
            // Formatter 1 - sessionToken
            public static string LogOff = @"<?xml version=""1.0"" encoding=""utf-16""?> 
		        <ApiCallData> 
			        <Version>{0}</Version> 
			        <Api>LogOff</Api> 
			        <Token>{1}</Token> 
		        </ApiCallData> 
            ";

        }

        public static void Main(string[] args)
        {
            Program program = new Program();
            program.getPeltalorCliReport(args);
        }

        private void getPeltalorCliReport(string[] args)
        {	
            // This replaces the empty initial list. getCommandLineArg reads this list, so it must
            // be set before any option lookup.
            Args = new List<string> (args);


            // Required Arguments (username and password)

            username = getCommandLineArg(CommandLineOptions.Username);
            if (username == null)
	        {
                Console.WriteLine(ConsoleErrors.NoUsername);
                Console.WriteLine(usageMessage);
		        Environment.Exit(1);
	        }
            password = getCommandLineArg(CommandLineOptions.Password);
            if (password == null)
            {
                Console.WriteLine(ConsoleErrors.NoPassword);
                Console.WriteLine(usageMessage);
                Environment.Exit(1);
            }


            // Optional Arguments

            outputFilePath = getCommandLineArg(CommandLineOptions.OutputFilePath);
            if (outputFilePath != null)
	        {
                // Open the output file now to test it.
                try
		        {
                    // A relative outputFilePath is resolved against the current directory.
                    Diagnostics.Debug.WriteLine("Attempting to open output file: " + outputFilePath);
                    // File.Create truncates any existing file to zero length. This matters because
                    // writeToSelectedOutput only appends, so without it a rerun would add to the
                    // previous pull.
                    using (FileStream outputFile = File.Create(outputFilePath)) { }
                    Diagnostics.Debug.WriteLine("Successfully opened output file: " + outputFilePath);

                    writeToFile = true;
		        }
                catch (Exception ex)
		        {
                    Console.WriteLine(string.Format(ConsoleErrors.UnableToCreateOutputFile, ex.Message));
                    Environment.Exit(1);
		        }	
	        }

            string filterActiveString = getCommandLineArg(CommandLineOptions.FilterActive);
            if (filterActiveString != null)
	        {
		        // Only "true" or "false" (any case) parse. Any other text makes Convert.ToBoolean
		        // throw FormatException.
		        filterActive = Convert.ToBoolean(filterActiveString);
	        }
            string filterAcademicScholarlyString = getCommandLineArg(CommandLineOptions.FilterAcademicScholarly);
            if (filterAcademicScholarlyString != null)
	        {
		        filterAcademicScholarly = Convert.ToBoolean(filterAcademicScholarlyString);
	        }
            string filterRefereedString = getCommandLineArg(CommandLineOptions.FilterRefereed);
            if (filterRefereedString != null)
	        {
		        filterRefereed = Convert.ToBoolean(filterRefereedString);
	        }
            string filterElectronicEditionString = getCommandLineArg(CommandLineOptions.FilterElectronicEdition);
            if (filterElectronicEditionString != null)
	        {
		        filterElectronicEdition = Convert.ToBoolean(filterElectronicEditionString);
	        }

            // In case we get an odd response from the service after it extracts the XML from the message 
            // body and parses it, we want some kind of feedback about what went wrong, so show the 
            // full values sent to the RequestReportToken call.
            Diagnostics.Debug.WriteLine(string.Format("Flag conditions: filteractive ({0}), filteracademicscholarly ({1}), filterrefereed ({2}), filterelectronicedition ({3})",
                filterActive.ToString(), filterAcademicScholarly.ToString(), filterRefereed.ToString(), filterElectronicEdition.ToString()));


            // Build the URI for our request from our application settings.
            string webServiceUrl = Configuration.ConfigurationManager.AppSettings.Get("WebServiceLocation")
                + Configuration.ConfigurationManager.AppSettings.Get("WebServiceAsmx");

            // The two settings are concatenated with nothing between them, so the location value
            // must carry any trailing separator. If both settings are missing, null plus null
            // gives an empty string, and the TordeVan constructor rejects that with
            // ArgumentNullException.
            using (var proxy = new WebserviceProxy(webServiceUrl))
            {

                // Logon
                Diagnostics.Debug.WriteLine("Attempting LogOn with username: " + username);
                bool loggedOn = makeLogonAttempts(proxy);
                // Success is judged by sessionToken being set, not by the returned flag.
                if (sessionToken == null)
                {
                    Console.WriteLine(string.Format(ConsoleErrors.LogOnFailed, logonAttempts.ToString(), lastWebServiceError));
                    Environment.Exit(1);
                }

                // Request Report Token
                Diagnostics.Debug.WriteLine(string.Format("Attempting RequestReportToken with flag conditions: filteractive ({0}), filteracademicscholarly ({1}), filterrefereed ({2}), filterelectronicedition ({3})",
                    filterActive.ToString(), filterAcademicScholarly.ToString(), filterRefereed.ToString(), filterElectronicEdition.ToString()));

                if (requestReportToken(proxy) == false)
                {


                    // Only one retry follows a fresh logon. If it fails, lastWebServiceError is
                    // overwritten with its result, and the call-limit check below sees that new
                    // value.
                    if (lastWebServiceError == ApiErrors.AccessDenied)
                    {
                        // Our session token might have been invalidated if someone kicked us off with another block logon in the interim.
                        if (makeLogonAttempts(proxy))
                        {
                            requestReportToken(proxy);
                        }
                    }

                    // This check runs after the access-denied branch on purpose, so a retry that
                    // hit the call limit still gets one more delayed attempt.
                    if (lastWebServiceError == ApiErrors.CallLimitExceeded)
                    {
                        // The sample client should only call RequestReportToken frequently for
                        // testing purposes - please cache your own records and don't call frequently!
                        // This code should never get executed - but let's give it a shot, anyway.
                        Thread.Sleep(new TimeSpan(0, 0, secondsToWaitForCallLimit));
                        requestReportToken(proxy);
                    }
                }
                // The retries above discard their return values, so this checks the fields they
                // set instead. Both must be present before any page is requested.
                if (reportToken == null || numberOfPages == null)
                {
                    loggedOn = logOff(proxy);
                    Console.WriteLine(string.Format(ConsoleErrors.RequestReportTokenFailed, lastWebServiceError));
                    Environment.Exit(1);
                }

                // The output we build from the RequestPagedData calls reads like this:
    
                // <?xml version="1.0" encoding="utf-16"?>
                // <PeltalorDataRecords>
                //      <PeltalorDataRecord>
                //          [Record Contents]
                //      </PeltalorDataRecord>
                //      <PeltalorDataRecord>
                //          [Record Contents]
                //      </PeltalorDataRecord>
                // </PeltalorDataRecords>
                //

                // We want to write the first two lines for it, then write the rest of the records to output,
                // then we'll write PeltalorDataRecords end tag again.
                Diagnostics.Debug.WriteLine("Writing XML declaration and open tag to output file.");
                // The declaration and open tag go out before any page. Every exit path after this
                // point writes the close tag, so the output stays a single well-formed document.
                writeToSelectedOutput(XmlSnippets.Utf16Declaration + Environment.NewLine 
                    + XmlSnippets.PeltalorDataRecordsOpenTag);

                Diagnostics.Debug.WriteLine("Attempting to fetch " + numberOfPages.ToString() + " pages.");

                // Pages are numbered from 1, and the last page is included. For example,
                // numberOfPages 3 requests pages 1, 2 and 3.
                for (int pageNumber = 1; pageNumber <= numberOfPages; pageNumber++)
                {
                    string pageOfRecords = makePageRequestAttempts(proxy, pageNumber);
                    // null means all pageRequestAttempts tries for this page failed. Records from
                    // earlier pages are already written, so the close tag below keeps them
                    // parseable.
                    if (pageOfRecords == null)
                    {
                        // End the PeltalorDataRecods node to make sure we format the file correctly.
                        writeToSelectedOutput(XmlSnippets.PeltalorDataRecordsCloseTag);
                        loggedOn = logOff(proxy);
                        Console.WriteLine(string.Format(ConsoleErrors.RequestPagedDataFailed, pageNumber.ToString(), lastWebServiceError));
                        Environment.Exit(1);
                    }
                    writeToSelectedOutput(pageOfRecords);
                }
                Diagnostics.Debug.WriteLine("All pages pulled successfully, writing final closing ulrich's record tag to pages.");
                // This is reached only when every page returned non-null.
                writeToSelectedOutput(XmlSnippets.PeltalorDataRecordsCloseTag);
            } // using (proxy)
        }


        /********************************************************************/
        // Private methods
        
        /// <summary>
        /// This method returns the command line argument in -[arg]
        /// </summary>
        /// <param name="argumentFlag">Flag to look for</param>
        /// <returns>Command line arg if present, null if not</returns>

        private string getCommandLineArg (string argumentFlag)
        {
            // Matching is exact and case-sensitive, and only the first occurrence of a flag
            // counts.
            if (Args.Contains(argumentFlag))
            {
                // The value is simply the next token, even if that token is another flag. For
                // example, "-u -p x" yields username "-p".
                int indexOfArg = (Args.IndexOf(argumentFlag) + 1);
                // A flag that is the last token has no value and counts as absent.
                if (Args.Count <= indexOfArg)
                {
                    return null;
                }
                // An empty-string value also counts as absent.
                if (!string.IsNullOrEmpty(Args[indexOfArg]))
                {
                    return Args[indexOfArg];
                }
            }
            return null;
        }

        /// <summary>
        /// Makes some attempts to logon
        /// </summary>
        /// <param name="proxy">Webservice proxy to call LogOn with</param>
        /// <returns>True if logged on, false if not</returns>

        private bool makeLogonAttempts(WebserviceProxy proxy)
        {
            int attempts = 0;
            // This makes at most logonAttempts (3) calls and stops at the first that yields a
            // valid session token.
            while (attempts < logonAttempts)
	        {
		        if (logOn(proxy))
		        {
                    return true;
		        }
                attempts++;
	        }
            return false;
        }

        /// <summary>
        /// Logs on to send report, and sets session token for that logon.
        /// </summary>
        /// <param name="proxy">Webservice proxy to call LogOn with</param>
        /// <returns>True if session token generated, false if not</returns>

        private bool logOn(WebserviceProxy proxy)
        {
            // SecurityElement.Escape replaces &, <, >, " and ' so that credentials containing them
            // cannot alter the structure of the LogOn XML.
            string logOnString = string.Format(
                XmlSnippets.LogOn,
                versionNumberApi, System.Security.SecurityElement.Escape(username), System.Security.SecurityElement.Escape(password), versionNumberLogOn);
            XmlDocument xmlDoc = new XmlDocument();
            string response = null;
            try
            {
                response = proxy.DataExchange(logOnString);
                xmlDoc.LoadXml(response);
            }
            catch (System.Web.Services.Protocols.SoapException)
            {
                // Every SOAP fault on LogOn is reported as access denied, whatever its message.
                lastWebServiceError = ApiErrors.AccessDeniedOnLogOn;
		        return false;
            }
            catch (Exception)
            {		
		        lastWebServiceError = ApiErrors.InvalidXml;
                return false;
            }
            try
            {
                // If the Token node is missing, SelectSingleNode returns null and the resulting
                // NullReferenceException is reported as NoSessionToken. sessionToken is assigned
                // before the GUID check.
                sessionToken = xmlDoc.SelectSingleNode("/ReturnValueData/Token").InnerXml;
                // This parses only to check the format; a value that is not a GUID lands in the
                // FormatException branch.
                Guid verifySessionToken = new Guid(sessionToken);
            }
            catch (FormatException)
            {
                lastWebServiceError = ApiErrors.InvalidSessionToken;
                return false;
            }
            catch (Exception)
            {
                lastWebServiceError = ApiErrors.NoSessionToken;
                return false;
            }
            return true;
        }


        /// <summary>
        /// This method requests a report token to use for pulling pages of Ulrich's data.
        /// </summary>
        /// <param name="proxy">Webserviceproxy that we can use to call RequestReportToken</param>
        /// <returns>True if a report token is retrieved, false if not.</returns>

        private bool requestReportToken(WebserviceProxy proxy)
        {
            string requestString = string.Format(
                XmlSnippets.RequestReportToken,
                versionNumberApi, sessionToken, filterActive.ToString(), filterAcademicScholarly.ToString(),
                filterRefereed.ToString(), filterElectronicEdition.ToString(), versionNumberRequestReportToken);
            string response = null;
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                response = proxy.DataExchange(requestString);
                xmlDoc.LoadXml(response);
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                // The fault message must equal the service's code string exactly. Any other
                // message is kept verbatim as the error.
                if (ex.Message == SoapExceptions.CallLimitExceeded)
		        {
			        lastWebServiceError = ApiErrors.CallLimitExceeded;
		        }
		        else if (ex.Message == SoapExceptions.AccessDenied)
		        {
			        lastWebServiceError = ApiErrors.AccessDenied;
		        }
		        else
		        {
			        lastWebServiceError = ex.Message;
		        }
                return false;
            }
            catch (Exception)
            {
                lastWebServiceError = ApiErrors.InvalidXml;
                return false;
            }
            try
            {
                reportToken = xmlDoc.SelectSingleNode("/ReturnValueData/ReportToken").InnerXml;
                Guid verifyReportToken = new Guid(reportToken);
            }
            catch (FormatException)
            {
                lastWebServiceError = ApiErrors.InvalidReportToken;
                return false;
            }
            catch (Exception)
            {
                lastWebServiceError = ApiErrors.NoReportToken;
                return false;
            }

            // reportToken has already been stored by this point, so a rejected page count below
            // still leaves reportToken set.
            numberOfPages = Convert.ToInt32(xmlDoc.SelectSingleNode("/ReturnValueData/NumPages").InnerXml);
            // Zero or negative counts are rejected, so the page loop always has at least one page
            // to fetch.
            if (numberOfPages < 1)
            {
                lastWebServiceError = ApiErrors.InvalidNumberOfPages;
                return false;
            }

            return true;
        }


        /// <summary>
        /// A page was not fetched successfully, in which case we want to wait to make second and possibly
        /// third attempts to pull a page before giving up.
        /// </summary>
        /// <param name="proxy">webservice proxy</param>
        /// <param name="pageNumber">Page number to attempt to fetch.</param>
        /// <returns>The result of doing page fetches, including deciding which sort of wait
        /// to do if it fails.</returns>

        private string makePageRequestAttempts(WebserviceProxy proxy, int pageNumber)
        {
            string pageAsString = null;
            // This makes at most pageRequestAttempts (5) tries. With repeated call-limit faults
            // the worst case is 5 × 4 = 20 seconds of sleeping, since the sleep also follows the
            // last failure.
            for (int i = 0; i < pageRequestAttempts; i++)
            {
                Diagnostics.Debug.WriteLine(string.Format("Attempt #{0} for page #{1}.", 
                    (i + 1).ToString(), pageNumber.ToString()));
                pageAsString = getPageOfRecords(proxy, pageNumber);
                if (pageAsString == null)
                {
                    if (lastWebServiceError == ApiErrors.AccessDenied)
                    {
                        Diagnostics.Debug.WriteLine(string.Format("Attempt #{0} for page #{1} failed: AccessDenied, attempting logon before trying again.",
                            (i + 1).ToString(), pageNumber.ToString()));
                        // The request is rebuilt on each attempt, so the next try uses any new
                        // sessionToken from this logon. If the logon fails, the loop still
                        // continues.
                        makeLogonAttempts(proxy);
                    }
                    else if (lastWebServiceError == ApiErrors.CallLimitExceeded)
                    {
                        Diagnostics.Debug.WriteLine(string.Format("Attempt #{0} for page #{1} failed: CallLimitExceeded, waiting to make second attempt.",
                            (i + 1).ToString(), pageNumber.ToString()));
                        Thread.Sleep(secondsToWaitForCallLimit * 1000);
                    }
                    else
                    {
                        // Any other error is retried at once, with no wait.
                        Diagnostics.Debug.WriteLine("Unexpected web service error on page call: " + lastWebServiceError);
                    }
                }
                else
                {
                    // We got what we needed, return the string.
                    return pageAsString;
                }
            }
            // If we got past the loop without returning, start closing up and give up.
            return pageAsString;
        }


        /// <summary>
        /// Gets the PeltalorDataRecord{s} for this page from the RequestPagedData call
        /// </summary>
        /// <param name="proxy">Webservice proxy</param>
        /// <param name="pageNumber">Page we need to get</param>
        /// <returns>PeltalorDataRecord{s} as an XML string</returns>

        private string getPageOfRecords(WebserviceProxy proxy, int pageNumber)
        {
            string pageOfRecords = null;
            // The request is built from the current fields on every call, which is how a new
            // session token reaches page retries.
            string requestString = string.Format(
                XmlSnippets.RequestPagedData,
                versionNumberApi, sessionToken, reportToken, pageNumber.ToString(), versionNumberRequestPagedData);
            string response = null;
            XmlDocument xmlDoc = new XmlDocument();
            try {
                response = proxy.DataExchange(requestString);
                xmlDoc.LoadXml(response);
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                if (ex.Message == SoapExceptions.CallLimitExceeded)
                {
                    lastWebServiceError = ApiErrors.CallLimitExceeded;
                }
                else if (ex.Message == SoapExceptions.AccessDenied)
                {
                    lastWebServiceError = ApiErrors.AccessDenied;
                }
                else
                {
                    lastWebServiceError = ex.Message;
                }
                return null;
            }
            catch (Exception)
            {
                lastWebServiceError = ApiErrors.InvalidXml;
                return null;
            }
            XmlNode recordsNode = xmlDoc.SelectSingleNode("/ReturnValueData/PeltalorDataRecords");
            // Reparsing and calling XElement.ToString reformats the fragment with indentation. The
            // stripping below relies on that layout, with a newline right after the open tag.
            pageOfRecords = XElement.Parse(recordsNode.OuterXml).ToString();
            // This removes the wrapper element so that only the PeltalorDataRecord children
            // remain, to sit inside the single wrapper written by the caller. For example,
            // "<PeltalorDataRecords>\r\n
            // <PeltalorDataRecord>…</PeltalorDataRecord>\r\n</PeltalorDataRecords>" leaves "
            // <PeltalorDataRecord>…</PeltalorDataRecord>\r\n".
            pageOfRecords = pageOfRecords.Replace(XmlSnippets.PeltalorDataRecordsOpenTag + Environment.NewLine, string.Empty)
                .Replace(XmlSnippets.PeltalorDataRecordsCloseTag, string.Empty);

            // Only text that is completely empty after stripping counts as an empty page.
            if (pageOfRecords.Length < 1)
            {
                lastWebServiceError = ApiErrors.EmptyPageData;
                return null;
            }
            // We now have valid PeltalorDataRecord/{s} XML to put in the output stream;
            // pageOfRecords has the PeltalorDataRecord{s} xml in it in string format.
            return pageOfRecords;
        }

        /// <summary>
        /// Logs off and releases all locks on session token and report token.
        /// </summary>
        /// <param name="proxy">WebServiceProxy to call with</param>
        /// <returns>True if logoff success, false if not</returns>

        private bool logOff(WebserviceProxy proxy)
        {
            string requestString = string.Format(
                XmlSnippets.LogOff,
                versionNumberApi, sessionToken);
            XmlDocument xmlDoc = new XmlDocument();
            string response = null;
            try
	        {
                // The response is only checked for being well-formed XML; its content is not
                // inspected.
                response = proxy.DataExchange(requestString);
                xmlDoc.LoadXml(response);
	        }
            catch (Exception)
	        {
		        // Every failure maps to false, and callers ignore the result, so a failed logoff
		        // never stops the exit path.
		        return false;
	        }
            return true;
        }


        /// <summary>
        /// Write the provided string to the output file if one was given, otherwise to the console.
        /// </summary>
        /// <param name="toWrite">String to write</param>

        private void writeToSelectedOutput(string toWrite)
        {
            if (writeToFile)
            {
                try
                {
                    // The file is reopened in append mode for every chunk, so whatever was written
                    // before an exit stays on disk. Encoding.Unicode is UTF-16, which matches the
                    // utf-16 declaration written first.
                    using (StreamWriter file = new StreamWriter(outputFilePath, true, Text.Encoding.Unicode))
                    {
                        // WriteLine ends each chunk with a newline, so every page begins on its
                        // own line.
                        file.WriteLine(toWrite);
                    }
                }
                catch (Exception ex)
                {
                    // This exits the process partway through, leaving the chunks already appended
                    // in the file.
                    Console.WriteLine(string.Format(ConsoleErrors.UnableToWriteToOutputFile, ex.Message));
                    Environment.Exit(1);
                }
            }
            else
            {			
                Console.WriteLine(toWrite);
            }			
        }
    }

    internal class WebserviceProxy: IDisposable
    {
        TordeVan.TordeVan proxy;
        public WebserviceProxy(String webServiceLocation)
        {
            try
            {
                proxy = new TordeVan.TordeVan(webServiceLocation);
                // Without a CookieContainer the SOAP client keeps no cookies between calls. This
                // single container carries any cookies from LogOn to later calls on this proxy.
                proxy.CookieContainer = new CookieContainer();
            }
            catch (System.Web.Services.Protocols.SoapException)
            {
                throw;
            }
        }

        /// <summary>
        /// Calls the DataExchange webservice method and returns its result.
        /// </summary>
        /// <param name="data">The value to pass to the data argument of the DataExchange webservice method</param>
        /// <returns>The string returned by the webservice</returns>
        public string DataExchange(string data)
        {
            string result = string.Empty;
            try
            {
                result = proxy.DataExchange(data);
            }
            catch (System.Web.Services.Protocols.SoapException)
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Disposes the underlying webservice
        /// </summary>
        public void Dispose()
        {
            // Nulling the field makes a second Dispose do nothing.
            if (proxy != null)
            {
                proxy.Dispose();
                proxy = null;
            }
        }

    }
}
