/*
 * Signs an outgoing HttpRequestMessage with an HMAC-SHA256 signature. SignRequest sets the content
 * headers, custom headers and a Date value. GetRequestSignatureString then joins into one string
 * the verb, selected header values, the date, a device-id header line, the lowercased host and
 * path, and an optional payload digest. SignByHmac hashes that string keyed by the UTF-8 bytes of
 * the shared key. The Authorization header gets the device UDID, a colon and the Base-64
 * signature.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace EvteTo.Deem.Common.UemClient
{
	/// <summary>
	/// Class to sign Http Requests with HMAC signatures
	/// </summary>
	public class HmacAuthSigner
	{
		private const string CanonicalizedHeadersFormat = "aw-device-uid:{0}\n";
		public const string SignatureVersion = "1";

		/// <summary>
		/// Sign the Http HttpRequestMessage
		/// </summary>
		public void SignRequest(HttpRequestMessage request, UemSettings settings, byte[] payload, DateTime serverDateTime)
		{
			var contentHeaders = request.Content.Headers;

			// Need to set explicitly because we are sending binary data
			// and don't want HttpClient do the hard work of setting them
			contentHeaders.Add("Content-Type", settings.ContentType);
			if (!string.IsNullOrEmpty(settings.ContentEncoding))
			{
				contentHeaders.Add("Content-Encoding", settings.ContentEncoding);
			}

			request.Headers.Add("aw-auth-signature-version", SignatureVersion);
			request.Headers.Add("aw-auth-signature-method", "HMAC-SHA256");
			request.Headers.Add("aw-auth-realm", "device");
			request.Headers.Add("aw-device-uid", settings.DeviceUdid);
			request.Headers.Add("aw-auth-group-id", "com.lanvaren.mac.agent");

			var date = HmacDate(serverDateTime);
			// Added without validation because this value is not in HTTP date format, which the
			// typed Date header would reject.
			request.Headers.TryAddWithoutValidation("Date", date);

			var canonicalizedHeaders = String.Format(CanonicalizedHeadersFormat, settings.DeviceUdid);

			var canonicalizedResource = GetCanonicalizedResource(settings.TargetUrl);

			string payloadDigest = string.Empty;
			if (payload.Length != 0)
			{
				// When building the string to sign the payload digest is the Base-64 encoded SHA256 hash value of the payload, or an empty string (if there is no payload).
				payloadDigest = GetMessageDigest(payload);
			}

			// Content-Type and Content-Encoding were set above so that this call can read them
			// back from request.Content.Headers. The two headers added after signing are not part
			// of the signed string.
			var signatureString = GetRequestSignatureString(
				request, settings.HttpMethod.ToString(), date, canonicalizedHeaders, canonicalizedResource, payloadDigest);
			var signature = SignByHmac(settings.Hmac, signatureString);

			var authorization = settings.DeviceUdid + ":" + signature;
			request.Headers.TryAddWithoutValidation("Authorization", authorization);

			request.Headers.Add("Accept-Language", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
			request.Headers.Add("x-lanvaren-authtoken", settings.AccessToken);
		}

		public string HmacDate(DateTime serverDateTime)
		{
			// Month first, no zero padding, 24-hour clock: month 3, day 5, hour 9, minute 7,
			// second 4 give "3/5/<year> 9:7:4". The components are used as given, so the caller
			// decides the time zone.
			return $"{serverDateTime.Month}/{serverDateTime.Day}/{serverDateTime.Year} {serverDateTime.Hour}:{serverDateTime.Minute}:{serverDateTime.Second}";
		}

		public string GetCanonicalizedResource(string targetUrl)
		{
			var uri = new Uri(targetUrl);
			// Scheme, port and query are dropped. A URL with host Srv, path /Api/X and any query
			// yields "srv/api/x".
			return uri.Host.ToLowerInvariant() + uri.AbsolutePath.ToLowerInvariant();
		}

		public string GetMessageDigest(byte[] input)
		{
			using (var hashAlgorithm = SHA256.Create())
			{
				return Convert.ToBase64String(hashAlgorithm.ComputeHash(input));
			}
		}

		public string GetRequestSignatureString(HttpRequestMessage request,
			string verb,
			string date,
			string canonicalizedHeaders,
			string canonicalizedResource,
			string payloadDigest)
		{
			var builder = new StringBuilder();
			builder.Append(verb + "\n");

			var requestHeaders = request.Content.Headers;
			// Each of the nine fields ends with a newline even when empty, so an absent header
			// leaves a blank line and the positions stay fixed. SignRequest never sets
			// Content-Language, so its line is always empty here.
			builder.Append(GetRequestHeaderValue(requestHeaders, "Content-Encoding") + "\n");
			builder.Append(GetRequestHeaderValue(requestHeaders, "Content-Language") + "\n");
			builder.Append(GetRequestHeaderValue(requestHeaders, "Content-Type") + "\n");
			builder.Append(date + "\n");

			var headers = request.Headers;
			builder.Append(GetRequestHeaderValue(headers, "If-Modified-Since") + "\n");
			builder.Append(GetRequestHeaderValue(headers, "If-Match") + "\n");
			builder.Append(GetRequestHeaderValue(headers, "If-None-Match") + "\n");
			builder.Append(GetRequestHeaderValue(headers, "If-Unmodified-Since") + "\n");
			builder.Append(GetRequestHeaderValue(headers, "Range") + "\n");
			// canonicalizedHeaders already ends in a newline; the resource and the digest follow
			// with no separator.
			builder.Append(canonicalizedHeaders);
			builder.Append(canonicalizedResource);

			if (!string.IsNullOrEmpty(payloadDigest))
			{
				builder.Append(payloadDigest);
			}

			return builder.ToString();
		}

		public string SignByHmac(string hmacStr, string stringToSign)
		{
			using (var hasher = new HMACSHA256(Encoding.UTF8.GetBytes(hmacStr)))
			{
				var stringToSignBytes = Encoding.UTF8.GetBytes(stringToSign);
				return Convert.ToBase64String(hasher.ComputeHash(stringToSignBytes));
			}
		}

		public string GetRequestHeaderValue(HttpHeaders headers, string name)
		{
			if (headers.Contains(name))
			{
				// Only the first value of a multi-valued header is signed.
				return headers.GetValues(name).First();
			}
			return string.Empty;
		}
	}
}
