/*
 * Sends one form-encoded POST with host and plug-in details on a background thread, unless the INI
 * setting GENERAL/oss turns it off. Every exception is caught and dropped, so the caller never
 * sees an error.
 */
using System;
using System.Text;
using System.Net;
using System.Threading;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.IO;
namespace HSPI_ITUNES_DAAP
{
	internal class Oss
    {	
		/// <summary>
		/// Certificate callback that accepts a server only when the platform reported no TLS policy
		/// errors.
		/// </summary>
		public static bool Validator(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == SslPolicyErrors.None;
		}

		public static void Fire()
		{
			// Fire returns at once, and the work runs on this new thread.
			new Thread(() => 
			{
				try
				{
					ITunesApp app = ITunesApp.GetInstance();					
					var hs = app.HS;
					
					// The default "true" means reporting happens when the key is absent. A value
					// Convert.ToBoolean cannot parse throws, the catch below takes it, and nothing
					// is sent.
					bool oss = Convert.ToBoolean(hs.GetINISetting("GENERAL", "oss", "true", app.IniFile));
					if (oss)
					{
						string WanIp = "Unknown";
						string OSVersion = hs.GetOSVersion();
						var OSType = hs.GetOSType();
						string HSVersion = hs.Version();
						bool HSisLic = hs.IsLicensed();
						bool HSisReg = hs.IsRegistered();
						string Postdata = "wanip="+WanIp+"&ostype="+OSType+"&osversion="+OSVersion+"&hsversion="+HSVersion+"&hsislicensed="+HSisLic+"&hsisregistered="+HSisReg+"&piname=iTunesDAAP&piversion="+Assembly.GetEntryAssembly().GetName().Version;
						// Setting this on ServicePointManager applies to every later HTTPS request
						// in the process, not only this one.
						ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(Validator);
	    				HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://stats.example/oss");
						byte[] urlEncodedData = Encoding.ASCII.GetBytes(Postdata);
						request.Method = "POST";
						request.ContentType = "application/x-www-form-urlencoded";
						// ContentLength must be set before GetRequestStream opens the body stream.
						request.ContentLength = urlEncodedData.Length;	
						using (Stream writer = request.GetRequestStream())
						{ 
							writer.Write(urlEncodedData, 0, urlEncodedData.Length); 						
						}
						// The post is sent, and its connection released, once the response is read.
						request.GetResponse().Close();
					}						
				}
				catch (Exception)
				{
				}
			}).Start();
		}
	}
}
