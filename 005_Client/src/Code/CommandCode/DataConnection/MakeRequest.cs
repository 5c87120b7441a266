#if COMPILE_BROWSER_CODE

using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Norrevik.Tools.RulesLibrary.CommandCode.DataConnection
{
	internal class MakeRequest : CommandStarter
	{
		private const string PARAM_USERNAME = "username";
		private const string PARAM_PASSWORD = "password";
		private const string PARAM_METHOD = "method";
		private const string PARAM_CONTENT = "content";

		protected override IEnumerable<QRulesParameter> RequiredParameters
		{
			get
			{
				return new QRulesParameterSet
				       	{
							{ PARAM_PATH, "Path where the request should be sent (URL, etc.)" },
				       	};
			}
		}
		protected override IEnumerable<QRulesParameter> OptionalParameters
		{
			get
			{
				return new QRulesParameterSet
				       	{
							{ PARAM_USERNAME, "Username to use for authentication" },
							{ PARAM_PASSWORD, "Password to use for authentication" },
							{ PARAM_METHOD, "HTTP Method to use. Default is POST." },
							{ PARAM_CONTENT_TYPE, "Content type of content being sent. Default is text/plain. Only relevant when /content is specified." },
							{ PARAM_CONTENT, "Content to send in the request " },
				       	};
			}
		}
		protected override ICommandResult Execute()
		{
			string path = GetParamValue(PARAM_PATH, null);
			string username = GetParamValue(PARAM_USERNAME, null);
			string password = GetParamValue(PARAM_PASSWORD, null);
			string method = GetParamValue(PARAM_METHOD, "POST");
			string contentType = GetParamValue(PARAM_CONTENT_TYPE, "text/plain");
			string content = GetParamValue(PARAM_CONTENT, string.Empty);

			WebRequest request = WebRequest.Create(path);
			request.Method = method;

			if (string.IsNullOrEmpty(username))
			{
				request.UseDefaultCredentials = true;
			}
			else
			{
				request.Credentials = new NetworkCredential(username, password);
			}

			if (!string.IsNullOrEmpty(content))
			{
				request.ContentLength = Encoding.UTF8.GetByteCount(content);
				request.ContentType = contentType;
				WriteContent(request, content);
			}

			string response = GetResponse(request);

			return CommandResult.Succeeded.WithResult(response);
		}

		private string GetResponse(WebRequest request)
		{
			using (WebResponse response = request.GetResponse())
			{
				using (Stream stream = response.GetResponseStream())
				{
					if (stream != null)
					{
						using (StreamReader reader = new StreamReader(stream))
						{
							return reader.ReadToEnd();
						}
					}

					return null;
				}
			}
		}

		private void WriteContent(WebRequest request, string content)
		{
			using (Stream requestStream = request.GetRequestStream())
			{
				using (StreamWriter writer = new StreamWriter(requestStream))
				{
					writer.Write(content);
				}
			}
		}
	}
}
#endif
