/*
 * Android side of error handling: each exception is classified through the shared
 * ErrorHandling.ExceptionHelper, which receives this class's predicates and message builders as
 * callbacks. Handle raises ConnectionError for connection problems, sends unexpected errors to
 * crash tracking and shows an error dialog on the current BaseActivity. When that dialog is
 * dismissed, Handle runs any object-removed action and then the caller's handler. The static
 * lastException links Handle to HandleAfterOk, which rethrows the error kept by the latest Handle
 * call if that error is still unexpected.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using DocuWare.Services.Http.Client;
using Microsoft.AppCenter.Crashes;
using ErrorHandling = Mobile4.ErrorHandling;
using Android.Preferences;
using Mobile4.Droid.Connect;

namespace Mobile4.Droid
{
    public static class ExceptionHandler
    {
        /// <summary>
        /// Set by Handle only for errors that are neither user presentable nor server errors; read
        /// by HandleAfterOk.
        /// </summary>
        private static Exception lastException;

        #region Delegates

        public static event ConnectionErrorHandler ConnectionError;

        #endregion Delegates

        #region Is Exception

        /// <summary>
        /// Reports false for every exception; it is passed as the platform check to
        /// ExceptionHelper.IsServerError.
        /// </summary>
        private static bool IsServerError(Exception e)
        {
            return false;
        }

        /// <summary>
        /// Treats an invalid certificate and HTTP 302 or 307 redirect responses as connection
        /// problems; other status codes are not.
        /// </summary>
        private static bool IsConnectionError(Exception e)
        {
            if (e is ModernHttpClient.InvalidCertificateException)
            {
                return true;
            }

            var requestException = e as HttpClientRequestException;
            if (requestException != null)
            {
                if ((int)requestException.StatusCode == 302 || (int)requestException.StatusCode == 307)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// These errors get a plain dialog without crash tracking: credentials storage errors only
        /// when flagged UserPresentable, socket timeouts, invalid certificates, 302/307 redirects
        /// and changed account data.
        /// </summary>
        private static bool IsUserPresentableError(Exception e)
        {
            if (e is Accounts.CredentialsStorageException)
            {
                return (e as Accounts.CredentialsStorageException).UserPresentable;
            }

            if (e is Java.Net.SocketTimeoutException)
            {
                return true;
            }

            if (e is ModernHttpClient.InvalidCertificateException)
            {
                return true;
            }

            var requestException = e as HttpClientRequestException;
            if (requestException != null)
            {
                if ((int)requestException.StatusCode == 302 || (int)requestException.StatusCode == 307)
                {
                    return true;
                }
            }

            if (e is AccountDataHasChangedException)
            {
                return true;
            }

            return false;
        }

        public static bool IsIgnorableError(this Exception e)
        {
            return false;
        }

        #endregion Is Exception

        #region Find Message

        /// <summary>
        /// Gives fixed localized texts for invalid certificates and changed account data; any other
        /// exception shows its own Message.
        /// </summary>
        public static string GetUserMessage(Exception e, bool localized)
        {
            if (e is ModernHttpClient.InvalidCertificateException)
            {
                return Localization.StringResources.TrustFailure;
            }

            if (e is AccountDataHasChangedException)
            {
                return Localization.StringResources.error_account_changed;
            }

            return e.Message;
        }

        /// <summary>
        /// Adds diagnostic entries for crash reports: the value stored under the shown preference
        /// key, or null when none is stored, and the connector's current connection state.
        /// </summary>
        public static void SetOsSpecificState(Exception e, Dictionary<string, string> result)
        {
            var prefs = PreferenceManager.GetDefaultSharedPreferences(BaseActivity.CurrentActivity);
            result["Support ID"] = prefs.GetString("Device_ÚUID", null);
            result["Connection state"] = ConnectorHelper.ConnectionState.ToString();
        }

        #endregion Find Message

        #region Handle Exceptions

        /// <summary>
        /// Extension method, so callers can write ex.Handle(). An AggregateException is handled
        /// through its InnerException, which is the first of its inner exceptions, by a recursive
        /// call.
        /// </summary>
        public static void Handle(this Exception e, Action exceptionDissmissedHandler = null)
        {
            if (e is AggregateException)
            {
                Handle(e.InnerException);
                return;
            }

            if (ErrorHandling.ExceptionHelper.IsIgnorableError(e, IsIgnorableError))
            {
                // ignore exception
                return;
            }

            if (ErrorHandling.ExceptionHelper.IsConnectionError(e, IsConnectionError))
            {
                ConnectionError?.Invoke();
            }

            // Only unexpected errors reach crash tracking, with the UI event log attached. An earlier one is
            // forgotten, so Close rethrows only the error of its own dialog.
            lastException = null;
            if (!ErrorHandling.ExceptionHelper.IsUserPresentableError(e, IsUserPresentableError) && !ErrorHandling.ExceptionHelper.IsServerError(e, IsServerError))
            {
                lastException = e;

                var result = ErrorHandling.ExceptionHelper.GetDeveloperMessage(e, GetUserMessage, SetOsSpecificState);
                Crashes.TrackError(e, DebugInfoBackend.UILogger.Instance.GetEventLogAsDict(result));
            }

            var errorMessage = ErrorHandling.ExceptionHelper.GetUserMessage(e, true, GetUserMessage);
            // The server-error prefix goes on its own line above the message.
            var effectiveErrorMessage = ErrorHandling.ExceptionHelper.IsServerError(e, IsServerError) ? Localization.StringResources.server_error_prefix + Environment.NewLine + errorMessage : errorMessage;

            (BaseActivity.CurrentActivity as BaseActivity).ShowErrorDialog(effectiveErrorMessage, ErrorHandling.ExceptionHelper.IsConnectionError(e, IsConnectionError), () =>
            {
                // The object-removed action runs before the caller's handler.
                GetExceptionDismissedAction(e)?.Invoke();
                exceptionDissmissedHandler?.Invoke();
            });
        }

        /// <summary>
        /// Picks what happens after the dialog closes. A 404 response carrying an error body, or an
        /// ObjectGoneException, tells the current activity which object is gone through its code;
        /// anything else gets null.
        /// </summary>
        private static Action GetExceptionDismissedAction(Exception e)
        {
            var clientException = e as HttpClientRequestException;
            if (clientException != null && (int)clientException.StatusCode == 404 && clientException.Error != null)
            {
                return () =>
                {
                    (BaseActivity.CurrentActivity as BaseActivity).OnPlatformObjectRemoved(clientException.Error.InternalCode);
                };
            }

            if (e is ErrorHandling.ObjectGoneException)
            {
                return () =>
                {
                    (BaseActivity.CurrentActivity as BaseActivity).OnPlatformObjectRemoved((e as ErrorHandling.ObjectGoneException).ObjectCodeInt);
                };
            }

            return null;

        }
        #endregion Handle Exceptions

        #region After OK

        /// <summary>
        /// Rethrows the kept exception so it escapes to the caller; does nothing when the latest
        /// Handle call kept none.
        /// </summary>
        public static void HandleAfterOk()
        {
            if (lastException != null && !ErrorHandling.ExceptionHelper.IsUserPresentableError(lastException, IsUserPresentableError) && !ErrorHandling.ExceptionHelper.IsServerError(lastException, IsServerError))
            {
                throw lastException;
            }
        }

        #endregion After OK
    }
}
