// Stands in for Google's calendar server: serves the GData Atom feed file at the request's path under a folder,
// keeping the entries whose gd:when overlaps start-min..start-max. Usage: GoogleCalendarServer.exe <port> <folder>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace GoogleCalendarServer
{
	public static class Program
	{
		private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
		private static readonly XNamespace GData = "http://schemas.google.com/g/2005";

		public static void Main(string[] args)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
			listener.Start();
			while (true)
			{
				var context = listener.GetContext();
				var path = Path.Combine(args[1], context.Request.Url.AbsolutePath.TrimStart('/'));
				if (File.Exists(path))
				{
					var feed = XDocument.Load(path);
					var min = DateTimeOffset.Parse(context.Request.QueryString["start-min"]);
					var max = DateTimeOffset.Parse(context.Request.QueryString["start-max"]);
					feed.Root.Elements(Atom + "entry")
						.Where(e => !e.Elements(GData + "when").Any(w => Time(w, "endTime") > min && Time(w, "startTime") < max))
						.Remove();
					feed.Save(context.Response.OutputStream);
				}
				else
				{
					context.Response.StatusCode = 404;
				}
				context.Response.Close();
			}
		}

		private static DateTimeOffset Time(XElement when, string name)
		{
			return DateTimeOffset.Parse(when.Attribute(name).Value);
		}
	}
}
