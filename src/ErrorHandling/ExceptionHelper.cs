using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading.Tasks;
using DocuWare.Services.Http.Client;
using Mobile4.AccountsList;
using Mobile4.Connect;
using Mobile4.Droid.Localization;
using Mobile4.WebIntegration;
using ModernHttpClient;

namespace Mobile4.ErrorHandling
{
	/// <summary>
	/// Sorts failures into server, user-presentable, ignorable and connection errors, and builds
	/// user and support messages. Each check takes an OS-specific callback that is consulted only
	/// for exception types not matched here.
	/// </summary>
	public static class ExceptionHelper
	{
		/// <summary>
		/// Returns true if an exception indicates a fatal server error, like a 500 
		/// </summary>
		/// <returns>true if a fatal server error.</returns>
		/// <param name="e">The exception should indicate an error</param>
		/// <param name="osSpecific">Additional os specific method that returns true if parameter e is indicating a fatal server error</param>
		public static bool IsServerError(this Exception e, Func<Exception, bool> osSpecific)
		{
			// The callback is reached only for types other than HttpClientRequestException and
			// WebException. Status codes not listed, for either of those two types, fall through
			// to false.
			if (e is HttpClientRequestException)
			{
				var httpEx = e as HttpClientRequestException;
				switch (httpEx.StatusCode)
				{
					// Client-side 4xx codes are included here because a well-formed client request
					// should never cause them, so they are treated as a server fault.
					case HttpStatusCode.MethodNotAllowed:
					case HttpStatusCode.RequestTimeout:
					case HttpStatusCode.Gone:
					case HttpStatusCode.PreconditionFailed:
					case HttpStatusCode.RequestUriTooLong:
					case HttpStatusCode.UnsupportedMediaType:
					case HttpStatusCode.RequestedRangeNotSatisfiable:
					case HttpStatusCode.ExpectationFailed:
					case HttpStatusCode.UpgradeRequired:
					case HttpStatusCode.InternalServerError:
					case HttpStatusCode.NotImplemented:
					case HttpStatusCode.BadGateway:
					case HttpStatusCode.HttpVersionNotSupported:
					case HttpStatusCode.VariantAlsoNegotiates:
						return true;
				}
			}
			else if (e is WebException)
			{
				var webEx = e as WebException;
				switch (webEx.Status)
				{
					case WebExceptionStatus.ServerProtocolViolation:
						return true;
				}
			}
			else
			{
				// Unlike IsIgnorableError, AggregateException is not unwrapped here, so a wrapped
				// HTTP error reaches the callback as is.
				return osSpecific(e);
			}
			return false;
		}

		/// <summary>
		/// Returns true if an exception contains an error that needs to be presented to the user.
		/// </summary>
		/// <returns>true if exception can be presented to the user.</returns>
		/// <param name="e">Exception.</param>
		/// <param name="osSpecific">Additional os specific method that returns true if parameter e is user presentable</param>
		public static bool IsUserPresentableError(this Exception e, Func<Exception, bool> osSpecific)
		{
			if (e is HttpClientRequestException)
			{
				var httpEx = e as HttpClientRequestException;
				switch (httpEx.StatusCode)
				{
					// A status of 200 counts as presentable, because an HttpClientRequestException
					// carrying OK still means the response could not be used. GetUserMessage shows
					// its raw message.
					case HttpStatusCode.OK: 					// OK 200
					case HttpStatusCode.Unauthorized:
					case HttpStatusCode.PaymentRequired:
					case HttpStatusCode.Forbidden:
					case HttpStatusCode.NotFound:
					case HttpStatusCode.NotAcceptable:
					case HttpStatusCode.ProxyAuthenticationRequired:
					case HttpStatusCode.Conflict:
					case HttpStatusCode.RequestEntityTooLarge:
					case HttpStatusCode.UnprocessableEntity:
					// These codes are cast from integers because the HttpStatusCode enum has no
					// named member for them.
					case (HttpStatusCode)429 : // Too Many Requests: "The user has sent too many requests in a given amount of time. Intended for use with rate-limiting schemes."
					case (HttpStatusCode)444 : // No Response: "Indicates that the server has returned no information to the client and closed the connection (useful as a deterrent for malware)."
					case HttpStatusCode.ServiceUnavailable:
					case HttpStatusCode.GatewayTimeout:
					case (HttpStatusCode)507 : // Insufficient Storage: "The server is unable to store the representation needed to complete the request."
						return true;
				}
			}
			else if (e is WebException)
			{
				var webEx = e as WebException;
				// Unlike the HTTP branch, this switch has an explicit default, so an unlisted
				// WebException status never reaches the callback.
				switch (webEx.Status)
				{
					case WebExceptionStatus.Success:						// 0; no error.
					case WebExceptionStatus.NameResolutionFailure:
					case WebExceptionStatus.ConnectFailure:
					case WebExceptionStatus.ReceiveFailure:
					case WebExceptionStatus.SendFailure:
					case WebExceptionStatus.PipelineFailure:
					case WebExceptionStatus.ConnectionClosed:
					case WebExceptionStatus.ProtocolError:					// 7
					case WebExceptionStatus.Timeout:
					case WebExceptionStatus.SecureChannelFailure:
					case WebExceptionStatus.TrustFailure:
					case WebExceptionStatus.ProxyNameResolutionFailure:
					case WebExceptionStatus.KeepAliveFailure:
					case WebExceptionStatus.UnknownError:
					case WebExceptionStatus.CacheEntryNotFound:
					case WebExceptionStatus.RequestProhibitedByCachePolicy:
					case WebExceptionStatus.RequestProhibitedByProxy:
						return true;
					default:
						return false;
				}
			}
			else if (e is CertificateAuthorityException) {
				return true;
			}
			else if (e is ObjectGoneException)
			{
				return true;
			}
			else if (e is UriFormatException)
			{
				return true;
			}
			else if (e is InvalidServerNumberFormatException) {
				return true;
			}
			else if (e is NoRightToDisplayException) {
				return true;
			}
			else if (e is IdSException) {
				return true;
			}
			else if (e is DuplicateAccountException) {
				return true;
			}
			else if (e is IntegrationURLException) {
				return true;
			}
			else
			{
				return osSpecific(e);
			}
			return false;
		}

		/// <summary>
		/// Returns true if an exception contains an error that can be ignored.
		/// </summary>
		/// <returns>true if error can be ignored</returns>
		/// <param name="e">Exception.</param>
		/// <param name="osSpecific">Additional os specific method that returns true if error can be ignored</param>
		public static bool IsIgnorableError(this Exception e, Func<Exception, bool> osSpecific)
		{
			// Only the first inner exception is examined, so an aggregate that also holds
			// non-ignorable errors is still judged by its first one. A null InnerException reaches
			// the callback as null.
			if (e is AggregateException) {
				return IsIgnorableError(e.InnerException, osSpecific);
			}
			else if (e is TaskCanceledException) {
				return true;
			}
			else if (e is OperationCanceledException)
			{
				return true;
			}
			else if (e is WebException)
			{
				var webEx = e as WebException;
				// Only RequestCanceled is ignorable. Every other WebException status returns false
				// without reaching the callback.
				switch (webEx.Status)
				{
					case WebExceptionStatus.RequestCanceled:				// 6; An OperationCanceledException was passed to a method that supports cancellation tokens.
						return true;
					default:
						return false;
				}
			}
			else if (e is DisconnectedException) {
				return true;
			}
			else
			{
				return osSpecific(e);
			}
			return false;
		}


		/// <summary>
		/// Returns true if exception can be caused by a connection error.
		/// </summary>
		/// <returns>true if exception can be caused by a connection error.</returns>
		/// <param name="e">The exception should indicate an error</param>
		/// <param name="osSpecific">Additional os specific method that returns true if parameter e is indicating a connection error</param>
		public static bool IsConnectionError(this Exception e, Func<Exception, bool> osSpecific)
		{
			if (e is HttpClientRequestException)
			{
				var httpEx = e as HttpClientRequestException;
				switch (httpEx.StatusCode)
				{
					case HttpStatusCode.OK: 					// OK 200
					case HttpStatusCode.Unauthorized:
						return true;
					// A 404 counts as a connection problem only when the server sent no structured
					// error or its InternalCode is 0. That is taken as the endpoint itself being
					// unreachable. A 404 with a nonzero code is about a specific resource and
					// breaks out to false.
					case HttpStatusCode.NotFound:
						if (httpEx.Error == null
							|| httpEx.Error.InternalCode == 0)
						{
							return true;
						}
						break;
					case HttpStatusCode.ProxyAuthenticationRequired:
					case HttpStatusCode.Conflict:
					case (HttpStatusCode)429 : // Too Many Requests: "The user has sent too many requests in a given amount of time. Intended for use with rate-limiting schemes."
					case (HttpStatusCode)444 : // No Response: "Indicates that the server has returned no information to the client and closed the connection (useful as a deterrent for malware)."
					case HttpStatusCode.ServiceUnavailable:
					case HttpStatusCode.GatewayTimeout:
						return true;
				}
			}
			else if (e is WebException)
			{
				var webEx = e as WebException;
				switch (webEx.Status)
				{
					case WebExceptionStatus.Success:						// 0; no error.
					case WebExceptionStatus.NameResolutionFailure:
					case WebExceptionStatus.ConnectFailure:
					case WebExceptionStatus.ReceiveFailure:
					case WebExceptionStatus.SendFailure:
					case WebExceptionStatus.PipelineFailure:
					case WebExceptionStatus.ConnectionClosed:
					case WebExceptionStatus.ProtocolError:					// 7
					case WebExceptionStatus.Timeout:
					case WebExceptionStatus.SecureChannelFailure:
					case WebExceptionStatus.TrustFailure:
					case WebExceptionStatus.ProxyNameResolutionFailure:
					case WebExceptionStatus.KeepAliveFailure:
					case WebExceptionStatus.UnknownError:
					case WebExceptionStatus.CacheEntryNotFound:
					case WebExceptionStatus.RequestProhibitedByCachePolicy:
					case WebExceptionStatus.RequestProhibitedByProxy:
						return true;
					default:
						return false;
				}
			}
			else if (e is CertificateAuthorityException)
			{
				return true;
			}
			else
			{
				return osSpecific(e);
			}
			return false;
		}

		/// <summary>
		/// Gets the user message.
		/// </summary>
		/// <returns>The user message.</returns>
		/// <param name="e">Exception</param>
		/// <param name="localized">if the language should be localized</param>
		/// <param name="osSpecific">Os specific exception handling. False is returned if exception could not be handled.</param>
		public static string GetUserMessage(Exception e, bool localized, Func<Exception, bool, string> osSpecific)
		{
			// The server's own error message takes priority over any status-based text. An empty
			// message falls through to the status mapping.
			if (e is HttpClientRequestException)
			{
				var httpEx = e as HttpClientRequestException;
				if (httpEx.Error != null
					&& !string.IsNullOrEmpty(httpEx.Error.Message))
				{
					return httpEx.Error.Message;
				}
				// Codes meaningful to the user map to StringResources in both modes. Codes that
				// only a developer can act on show a generic ServerError or CriticalError when
				// localized, and the specific English NonLocalizableStrings text otherwise, which
				// GetDeveloperMessage uses. Unlisted codes fall to the generic message at the end.
				switch (httpEx.StatusCode)
				{
					case HttpStatusCode.OK: 					// OK 200
						return e.Message;
					case HttpStatusCode.BadRequest: 			// Bad request 400
						if (localized) {
							return StringResources.CriticalError;
						}
						return NonLocalizableStrings.Http400;
					case HttpStatusCode.Unauthorized: 			// Unatuhorized 401
						return StringResources.Http401;
					case HttpStatusCode.PaymentRequired: 		// Payment required 402
						return StringResources.Http402;
					case HttpStatusCode.Forbidden: 		// Forbidden 403
						return StringResources.Http403;
					// UriFormatException further down reuses this same 404 text, so a malformed
					// server address reads as "not found".
					case HttpStatusCode.NotFound: 			// Not found 404
						return StringResources.Http404;
					case HttpStatusCode.MethodNotAllowed: 		// Method not allowed 405
						if (localized == true) {
							return StringResources.ServerError;
						}
						return NonLocalizableStrings.Http405;
					case HttpStatusCode.NotAcceptable: 			// Not acceptable 406
						return StringResources.Http406;
					case HttpStatusCode.ProxyAuthenticationRequired:// Proxy Authentification reuiqred 407 
						return StringResources.Http407;
					case HttpStatusCode.RequestTimeout: 		// request time out 408
						if (localized == true) {
							return StringResources.ServerError;
						}
						return NonLocalizableStrings.Http408;
					case HttpStatusCode.Conflict:				// Conflict 409; 
						return StringResources.Http409;
					case HttpStatusCode.Gone:
						if (localized == true) {
							return StringResources.ServerError;
						}
						return NonLocalizableStrings.Http410;
					case HttpStatusCode.LengthRequired:			// Length required 411; no length!
						if (localized == true) {
							return StringResources.CriticalError;
						}
						return NonLocalizableStrings.Http411;
					case HttpStatusCode.PreconditionFailed: 	// 412 
						if (localized == true) {
							return StringResources.ServerError;
						}
						return NonLocalizableStrings.Http412;
					case HttpStatusCode.RequestEntityTooLarge:  // 413 Request entity too large
						return StringResources.Http413;
					case HttpStatusCode.RequestUriTooLong:		// 414 Request Uri too long
						if (localized == true) {
							return StringResources.ServerError;
						}
						return NonLocalizableStrings.Http414;
					case HttpStatusCode.UnsupportedMediaType:	// 415 Unsupported Media Type
						if (localized == true) {
							return StringResources.ServerError;
						}
						return NonLocalizableStrings.Http415;
					case HttpStatusCode.RequestedRangeNotSatisfiable: // 416 Requested Range not Satisfiable: 
						if (localized == true) {
							return StringResources.ServerError;
						}
						return NonLocalizableStrings.Http416;
					case HttpStatusCode.ExpectationFailed:		// 417  Expectation Failed
						if (localized == true) {
							return StringResources.ServerError;
						}
						return NonLocalizableStrings.Http417;
					case HttpStatusCode.UnprocessableEntity :	// 422 Unprocessable Entity: The request was well-formed but was unable to be followed due to semantic errors.
						return StringResources.Http422;
					case HttpStatusCode.UpgradeRequired:		// 426 Upgrade Required: 
						if (localized == true) {
							return StringResources.ServerError;
						}
						return NonLocalizableStrings.Http426;
					case (HttpStatusCode)429 : 					// 429 Too Many Requests: "The user has sent too many requests in a given amount of time. Intended for use with rate-limiting schemes."
						return StringResources.Http429;
						// Not implemented in .NET: 			// 431 Request Header Fields Too Large: "The server is unwilling to process the request because either an individual header field, or all the header fields collectively, are too large."
					case (HttpStatusCode)431 : 
						if (localized == true) {
							return StringResources.CriticalError;
						}
						return NonLocalizableStrings.Http431;
					case (HttpStatusCode)444 :					// No Response. "Used internally to instruct the server to return no information to the client and close the connection immediately."
						return StringResources.Http444;
					case HttpStatusCode.InternalServerError:	// 500 A generic error message
						if (localized == true) {
							return StringResources.ServerError;
						}
						return NonLocalizableStrings.Http500;
					case HttpStatusCode.NotImplemented:			// 501 Not Implemented: "The server either does not recognize the request method, or it lacks the ability to fulfil the request."
						if (localized == true) {
							return StringResources.ServerError;
						}
						return NonLocalizableStrings.Http501;
					case HttpStatusCode.BadGateway:				// 502 Bad Gateway
						if (localized == true) {
							return StringResources.ServerError;
						}
						return NonLocalizableStrings.Http502;
					case HttpStatusCode.ServiceUnavailable:		// 503 Service Unavailable
						return StringResources.Http503;
					case HttpStatusCode.GatewayTimeout:			// 504 Gateway Timeout
						return StringResources.Http504;
					case HttpStatusCode.HttpVersionNotSupported:// 505 HTTP Version Not Supported
						if (localized == true) {
							return StringResources.ServerError;
						}
						return NonLocalizableStrings.Http505;
					case HttpStatusCode.VariantAlsoNegotiates:	// 506 Variant Also Negotiates; not on MSDN
						if (localized == true) {
							return StringResources.ServerError;
						}
						return NonLocalizableStrings.Http506;
					case (HttpStatusCode)507 : 					// 507 Insufficient Storage: "The server is unable to store the representation needed to complete the request."
						return StringResources.Http507;
				}
			}
			else if (e is WebException)
			{
				var webEx = e as WebException;
				switch (webEx.Status)
				{
					case WebExceptionStatus.Success:						// 0; no error.
						return e.Message;
					case WebExceptionStatus.NameResolutionFailure:			// 1
						return StringResources.NameResolutionFailure;
					case WebExceptionStatus.ConnectFailure:					// 2
						return StringResources.ConnectFailure;
					case WebExceptionStatus.ReceiveFailure:					// 3
						return StringResources.ReceiveFailure;
					case WebExceptionStatus.SendFailure:					// 4
						return StringResources.SendFailure;
					case WebExceptionStatus.PipelineFailure:				// 5
					case WebExceptionStatus.ConnectionClosed:				// 8
						return StringResources.ConnectionClosed;
					case WebExceptionStatus.RequestCanceled:				// 6; An OperationCanceledException was passed to a method that supports cancellation tokens.
						// This text is not localized even when localized is true. IsIgnorableError
						// normally keeps cancellations from being shown.
						return NonLocalizableStrings.RequestCanceled;
					case WebExceptionStatus.ProtocolError:					// 7
						return e.Message;
					case WebExceptionStatus.TrustFailure:					// 9
						return StringResources.TrustFailure;
					case WebExceptionStatus.SecureChannelFailure:			// 10
						return StringResources.SecureChannelFailure;
					case WebExceptionStatus.ProxyNameResolutionFailure:		//15 
						return StringResources.ProxyNameResolutionFailure;
					case WebExceptionStatus.Timeout:						// 14
						return StringResources.Timeout;
					case WebExceptionStatus.ServerProtocolViolation:		// 11 Ambigue exception; could be 500 as well
						if (localized == true) {
							return StringResources.ServerError;
						}
						return NonLocalizableStrings.ServerProtocolViolation;
					case WebExceptionStatus.KeepAliveFailure:				// 12 Connection closed but another request is send: 
						return StringResources.KeepAliveFailure;
					case WebExceptionStatus.Pending:						// 13 Send was called twice work on the same object:
						if (localized == true) {
							return StringResources.CriticalError;
						}
						return NonLocalizableStrings.Pending;
					case WebExceptionStatus.MessageLengthLimitExceeded:		// 17 message to big
						if (localized == true) {
							return StringResources.CriticalError;
						}
						return NonLocalizableStrings.MessageLengthLimitExceeded;
					case WebExceptionStatus.CacheEntryNotFound:				// 18 Entry in cache not found
						return StringResources.CacheEntryNotFound;
					case WebExceptionStatus.RequestProhibitedByCachePolicy: // 19 Request not sent because of cache policy
						return StringResources.RequestProhibitedByCachePolicy;
					case WebExceptionStatus.RequestProhibitedByProxy:		// 20 Proxy does not allow request
						return StringResources.RequestProhibitedByProxy;
					default:
						return e.Message;
				}
			}
			else if (e is CertificateAuthorityException)
			{
				return StringResources.InvalidCertificateError;
			}
			else if (e is ObjectGoneException)
			{
				return StringResources.object_gone_error;
			}
			else if (e is ServerInvalidDataException)
			{
				return e.Message;
			}
			else if (e is UriFormatException)
			{
				return StringResources.Http404;
			}
			else if (e is InvalidServerNumberFormatException) {
				InvalidServerNumberFormatException ex = e as InvalidServerNumberFormatException;
				// With a precision, the message names the expected number of decimal places.
				// Format arguments are field, precision, value, or field, value without one, and
				// the resource strings must use matching placeholders.
				if (ex.Precision.HasValue) {
					return string.Format(CultureInfo.CurrentCulture, StringResources.invalid_number_format_separator, ex.FieldName, ex.Precision.GetValueOrDefault(), ex.ServerValue);
				}
				else {
					return string.Format(CultureInfo.CurrentCulture, StringResources.invalid_number_format, ex.FieldName, ex.ServerValue);
				}
			}
			else if (e is NoRightToDisplayException)
			{
				return StringResources.view_right_missing;
			}
			else if (e is IdSException)
			{
				return e.Message;
			}
			else if (e is DuplicateAccountException) {
				return StringResources.account_already_exists;
			}
			else if (e is IntegrationURLException) {
				return e.Message;
			}
			else {
				// A null from the callback means it did not handle the exception, so the generic
				// message is used.
				var s = osSpecific(e, localized);
				if (s != null)
					return s;
			}

			// This fallback is reached for unmatched HTTP codes, for unhandled callback types, and
			// when no branch returned.
			if (localized == true)
				return StringResources.CriticalError;
			return NonLocalizableStrings.UnknownError;
		}

		/// <summary>
		/// Gets a user message and a developer message.
		/// </summary>
		/// <returns>The developer message.</returns>
		/// <param name="e">Exception.</param>
		/// <param name="osSpecificUser">Additional os specific exception user message handling. Returns a user message.</param>
		/// <param name="setOsSpecificState">Additional os specific exception state handling. Stores additional os specific exception state .</param>
		public static Dictionary<string, string> GetDeveloperMessage(Exception e, Func<Exception, bool, string> osSpecificUser, Action<Exception, Dictionary<string, string>> setOsSpecificState = null)
		{
			Dictionary<string, string> result = new Dictionary<string, string>()
			{
				["User Message"] = ExceptionHelper.GetUserMessage(e, false, osSpecificUser),
				["Exception"] = e.GetType().FullName,
				["HResult"] = e.HResult.ToString(),
			};
			if (e.Message != null)
				result["Message"] = e.Message;
			if (e.Source != null)
				result["Source"] = e.Source;
			if (e.HelpLink != null)
				result["HelpLink"] = e.HelpLink;
			if (e.Data != null)
			{
				// Data entries may overwrite keys set above, such as "Message", because they are
				// written later.
				foreach (DictionaryEntry entry in e.Data)
				{
					// A null value in Data would throw here.
					result[entry.Key.ToString()] = entry.Value.ToString();
				}
			}

			if (e is HttpClientRequestException)
			{
				var reqEx = e as HttpClientRequestException;
				// The status is written as its number, for example 404, rather than the enum name.
				result["StatusCode"] = ((int)reqEx.StatusCode).ToString();
				result["Method"] = reqEx.Method.ToString();
				result["URI"] = reqEx.Uri.ToString();
				if (reqEx.ReasonPhrase != null)
					result["ReasonPhrase"] = reqEx.ReasonPhrase;
				if (reqEx.HtmlError != null)
					result["HtmlError"] = reqEx.HtmlError;
				if (reqEx.Error != null)
				{
					result["Error.StatusCode"] = reqEx.Error.StatusCode.ToString();
					result["Error.InternalCode"] = reqEx.Error.InternalCode.ToString();
					if (reqEx.Error.Message != null)
						result["Error.Message"] = reqEx.Error.Message;
					if (reqEx.Error.Exception != null)
						result["Error.Exception"] = reqEx.Error.Exception;
					if (reqEx.Error.Uri != null)
						result["Error.Uri"] = reqEx.Error.Uri;
					if (reqEx.Error.Method != null)
						result["Error.Method"] = reqEx.Error.Method;
					if (reqEx.Error.Status != null)
						result["Error.Status"] = reqEx.Error.Status;
				}
			}


			// Server details come from the current connection. Each is added only when present, so
			// a report made before login omits them.
			Connector connector = Connector.Instance;
			string serverVersion = connector.ServiceConnection?.ServiceDescription?.Version;
			if (!String.IsNullOrEmpty(serverVersion))
				result["DocuWare version"] = serverVersion;
			string serverType = connector.CurrentAccount?.URL?.DocuWareServerType().ToString();
			if (!String.IsNullOrEmpty(serverType))
				result["Server type"] = serverType;
			result["Current culture"] = CultureInfo.CurrentCulture.Name;
			// The callback runs last, so it can add to or overwrite any entry above.
			if (setOsSpecificState != null)
				setOsSpecificState(e, result);
			return result;
		}
	}

	public class SavedStoreDialogsImportException : Exception
	{
		public SavedStoreDialogsImportException()
		{
		}
	}

	class ServerInvalidDataException : Exception
	{
		public ServerInvalidDataException(String message) : base(message)
		{
		}
	}


	public class InconsistentObjectStateException : Exception
	{
		public InconsistentObjectStateException(String message) : base(message)
		{
		}
	}

	public class UnexpectedPlatformResponseException : Exception
	{
		public UnexpectedPlatformResponseException(String message) : base(message)
		{
		}
	}

	public class ObjectGoneException : Exception
	{
		/// <summary>
		/// ObjectCodeInt exposes this same value as an integer.
		/// </summary>
		public ObjectGoneExceptionCode ObjectCode;

		public int ObjectCodeInt
		{
			get
			{
				return (int)ObjectCode;
			}
		}

		public ObjectGoneException(ObjectGoneExceptionCode objectCode, String message) : base(message)
		{
			ObjectCode = objectCode;
		}
	}

	public class MissingDialogException : Exception
	{
		public MissingDialogException(String message) : base(message)
		{
		}
	}

	public class DisconnectedException : Exception
	{
		public DisconnectedException(String message) : base(message)
		{
		}
	}

	/// <summary>
	/// Its properties are all optional and settable. A null Precision selects the message variant
	/// without decimal places.
	/// </summary>
	public class InvalidServerNumberFormatException : Exception
	{
		public String FieldName { get; set; }
		public String ServerValue { get; set; }

		public int? Precision { get; set; }
		public InvalidServerNumberFormatException()
		{
		}
	}

	public class NoRightToDisplayException : Exception
	{
		public NoRightToDisplayException()
		{
		}
	}

	public class IdSException : Exception
	{
		public IdSException(String message) : base(message) {
		}
	}
}
