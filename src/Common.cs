using System;
using System.Collections;
using System.Configuration;
using System.Reflection;
using System.Web;

namespace GalriTor.PowUpload
{
	/// <summary>The class collects all needed methods.</summary>
	internal class Common
	{
		/// <summary>Convert a date value to the RFC1123 date string</summary>
		/// <param name="date">Date</param>
		/// <returns>String with the formatted date</returns>
		internal static String toRFC1123DateFormat(DateTime date)
		{
			// The "r" pattern does not convert to UTC, so the caller must pass a UTC value for the
			// GMT suffix to be correct.
			return date.ToString("r");
		}
	
		/// <summary>Get a value from the Web.config file</summary>
		/// <param name="section">
		/// Name of section in the configuration file. Must be relative with the &lt;GalriTor.PowUpload&gt;.
		/// For example, "upload/main" value means, that the tag will have the "&lt;GalriTor.PowUpload&gt;&lt;upload&gt;&lt;main ...". 
		/// </param>
		/// <param name="key">Name of key in the section.</param>
		/// <param name="generateexception">true if generate exceptions when a config section or key is not found, false if return a default value.</param>
		/// <param name="defaultValue">Default value (it will returned if the generateexception property is false)</param>
		/// <returns></returns>
		internal static object GetConfigValue(string section, string key, bool generateexception, object defaultValue)
		{
			// get a data from the configuration file
			// use the ConfigurationSettings.GetConfig() function of .NET
			System.Collections.IDictionary dict = (System.Collections.IDictionary)System.Configuration.ConfigurationSettings.GetConfig("GalriTor.PowUpload/" + section);

			// null by default
			object retValue = null;

			// check if the section read from config file
			if (dict == null)
			{
				// if the section is not read from the config - throw an exceptions if generateexception property is true
				// or return a default value if the generateexception property is false
				if (generateexception)
				{
					throw new Exception(String.Format(Constants.ConfigSectionNotFound, section));
				}

				// A missing section, a missing key and an empty value are handled alike: either an
				// exception is thrown or defaultValue is returned exactly as passed.
				return defaultValue;
			}

			// check if the key not exist in the section
			if (dict[key] == null)
			{
				// if the key not exist - throw an exceptions if generateexception property is true
				// or return a default value if the generateexception property is false
				if (generateexception)
				{
					throw new Exception(String.Format(Constants.ConfigKeyNotFound, key, section));
				}

				return defaultValue;
			}

			// check if the value is empty for the required key
			if (String.Compare((String)dict[key], "", false) == 0)
			{
				// if the value is empty - throw an exceptions if generateexception property is true
				// or return a default value if the generateexception property is false
				if (generateexception)
				{
					throw new Exception(String.Format(Constants.ConfigKeyIsEmpty, key, section));
				}
			
				return defaultValue;
			}

			// here we can get a value
			retValue = dict[key];

			// return a result
			return retValue;
		}

		/// <summary>
		/// Reads a property named key, public or not, from the object that GetConfig returns for
		/// section. A missing section gives null, which makes GetType throw, so that case also ends
		/// in the outer catch.
		/// </summary>
		internal static object GetWebConfigValue(string section, string key, bool generateexception, object defaultValue)
		{
			object retValue = null;
			Type conf = null;
			BindingFlags bindingFlags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
			try
			{
				// get a data from the Web.config file using the HttpContext.Current.GetConfig() function and reflection
				retValue = HttpContext.Current.GetConfig(section);
				conf = retValue.GetType();
				try
				{	
					// firt try to get a property (if the configuration value is key/value or attr/value)
					return conf.GetProperty(key, bindingFlags).GetValue(retValue, null);
				}
				catch
				{
					// second try to get a property (if the configuration value is array)
					key = key.Substring(0, 1).ToUpper() + key.Substring(1, key.Length-1);
					// Retry with the first letter upper-cased, for example "maxRequestLength"
					// becomes "MaxRequestLength". An empty key makes Substring throw and falls to
					// the outer catch.
					return conf.GetProperty(key, bindingFlags).GetValue(retValue, null);
				}
			}
			catch
			{
				// the value cannot be read - throw an exceptions if generateexception property is true
				// or return a default value if the generateexception property is false
				if (generateexception)
				{
					// Every failure here uses the ConfigKeyIsEmpty text, and key may already be in
					// its capitalised form.
					throw new Exception(String.Format(Constants.ConfigKeyIsEmpty, key, section));
				}

				return defaultValue;
			}
		}

		/// <summary>
		/// The match ignores case through ToUpper. Only "TRUE", "YES" and "1" give true; any other
		/// text gives false, and a null string throws.
		/// </summary>
		internal static bool StrToBln(string str)
		{
			if (String.Compare(str.ToUpper(), "TRUE") == 0) return true;
			if (String.Compare(str.ToUpper(), "YES") == 0) return true;
			if (String.Compare(str.ToUpper(), "1") == 0) return true;
			return false;
		}

		/// <summary>Function set the form body data into the worker request (when using PUT method)</summary>
		/// <param name="request">The worker request</param>
		/// <param name="contentBody">The form body data</param>
		/// <param name="app">The HttpApplication object</param>
		internal static void SetFormBodyAtWorkerRequest(System.Web.HttpWorkerRequest request, byte[] contentBody, System.Web.HttpApplication app)
		{
			BindingFlags bindingFlags = BindingFlags.NonPublic | BindingFlags.Instance;
			// Every length field gets this value; an empty body gives 0 and an empty buffer.
			int contentLength = contentBody.Length;
			Type wr = request.GetType();
			
			// isapi workerrequest and devcasini workerrequest
			for (; wr != null; wr = wr.BaseType)
			{
				if ((String.Compare(wr.FullName, Constants.WorkerRequestNameISAPI, true) == 0) ||
					(String.Compare(wr.FullName, Constants.WorkerRequestNameWebHost, true) == 0))
				{
					break;
				}
			}
			// Overwrite the worker request's private fields so the request looks as if contentBody
			// had already been read. The length fields must match the buffer placed in
			// _preloadedContent.
			if (wr != null && (String.Compare(wr.FullName, Constants.WorkerRequestNameISAPI, true) == 0))
			{
				//set _contentAvailLength and _contentTotalLength to HttpContent Length;
				wr.GetField("_contentAvailLength", bindingFlags).SetValue(request, contentLength);
				wr.GetField("_contentTotalLength", bindingFlags).SetValue(request, contentLength);


				//set m_method to POST
				if (wr.GetField("_method", bindingFlags) != null && wr.GetField("_method", bindingFlags).GetValue(request) != null && wr.GetField("_method", bindingFlags).GetValue(request).Equals("PUT"))
				{
					wr.GetField("_method", bindingFlags).SetValue(request, "POST");
				}
				
				//create the bytes array with length of the form body 
				wr.GetField("_preloadedContent", bindingFlags).SetValue(request, new byte[Convert.ToUInt32(contentLength)]);
				//copy the form body to the _preloadedContent field
				Array.Copy(contentBody, 0, (byte[])wr.GetField("_preloadedContent", bindingFlags).GetValue(request), 0, contentLength);
				
				//_preloadedContentRead must be true - so HttpRequest WILL fetch data from _preloadedContent and NOT from _netReader!
				wr.GetField("_preloadedContentRead", bindingFlags).SetValue(request, true);
			}
			if (wr != null && (String.Compare(wr.FullName, Constants.WorkerRequestNameWebHost, true) == 0))
			{
				if (wr.GetField("_method", bindingFlags) != null && wr.GetField("_method", bindingFlags).GetValue(request).Equals("PUT"))
				{
					wr.GetField("_method", bindingFlags).SetValue(request, "POST");
				}
				
				// This branch sets _contentLength and _preloadedContentLength and does not set a
				// read flag.
				wr.GetField("_contentLength", bindingFlags).SetValue(request, contentLength);
				wr.GetField("_preloadedContent", bindingFlags).SetValue(request, new byte[Convert.ToUInt32(contentLength)]);
				Array.Copy(contentBody, 0, (byte[])wr.GetField("_preloadedContent", bindingFlags).GetValue(request), 0, contentLength);
				wr.GetField("_preloadedContentLength", bindingFlags).SetValue(request, contentLength);
			}
			// Fallback for any other worker request type: each known field name is tried in its
			// own try block. A field that does not exist makes GetField return null, so only that
			// one assignment fails and is skipped.
			if (wr == null)
			{
				wr = request.GetType();
				if (wr != null)
				{
					// try to set a lot of different fileds here
					try { wr.GetField("_contentAvailLength", bindingFlags).SetValue(request, contentLength); } catch {}
					try { wr.GetField("_contentLength", bindingFlags).SetValue(request, contentLength); } catch {}
					try { wr.GetField("_contentTotalLength", bindingFlags).SetValue(request, contentLength); } catch {}
					try { wr.GetField("_preloadedContentLength", bindingFlags).SetValue(request, contentLength); } catch {}
					try { 
						wr.GetField("_preloadedContent", bindingFlags).SetValue(request, new byte[Convert.ToUInt32(contentLength)]);
						//copy the form body to the _preloadedContent field
						Array.Copy(contentBody, 0, (byte[])wr.GetField("_preloadedContent", bindingFlags).GetValue(request), 0, contentLength);
					} catch {}
					//_preloadedContentRead must be true - so HttpRequest WILL fetch data from _preloadedContent and NOT from _netReader!
					try { wr.GetField("_preloadedContentRead", bindingFlags).SetValue(request, true); } catch {}
					try { 
						// GetValue can return null, so it is checked before calling Equals.
						if (wr.GetField("_method", bindingFlags) != null && wr.GetField("_method", bindingFlags).GetValue(request) != null && wr.GetField("_method", bindingFlags).GetValue(request).Equals("PUT"))
						{
							wr.GetField("_method", bindingFlags).SetValue(request, "POST");
						}
					} catch {}
				}
			}

			// set some HttpRequest fileds
			System.Type t = null;
			BindingFlags bd = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
			
			// HttpRequest keeps its own length and method values, so they are set to match as
			// well. All of these sit in one try block, so a failure on _contentLength also skips
			// the method changes.
			t = app.Request.GetType();
			try
			{
				t.GetField("_contentLength", bd).SetValue(app.Request, contentLength);
				if (t.GetField("_httpMethod", bd) != null && t.GetField("_httpMethod", bd).GetValue(app.Request) != null && t.GetField("_httpMethod", bd).GetValue(app.Request).Equals("PUT"))
				{
					t.GetField("_httpMethod", bd).SetValue(app.Request, "POST");
				}
				if (t.GetField("_httpVerb", bd) != null && t.GetField("_httpVerb", bd).GetValue(app.Request) != null && (int)t.GetField("_httpVerb", bd).GetValue(app.Request) == 3)
				{
					t.GetField("_httpVerb", bd).SetValue(app.Request, (int)5);
				}
				
			}
			catch
			{}
			// Mono's HttpRequest reads the body from its input_stream field, and its multipart
			// parser needs a MemoryStream whose buffer is publicly visible.
			try { t.GetField("input_stream", bd).SetValue(app.Request, new System.IO.MemoryStream(contentBody, 0, contentLength, false, true)); } catch {}
		}
    }
}
