// Stands in for the HTTP layer of the server client library (the *.Services.Http namespaces):
// the typed response of every relation call, the HTTP error the document server answers with,
// the proxy/relation markers and the upload-file interface. Replacement written from the callers in src/.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using DocuWare.Services.Http.Client;

namespace DocuWare.Services.Http
{
    /// <summary>The answer of one relation call: the payload, the status code and a failure if any.</summary>
    public class DeserializedHttpResponse<T>
    {
        public DeserializedHttpResponse(T content, HttpStatusCode statusCode = HttpStatusCode.OK, Exception exception = null)
        {
            Content = content;
            StatusCode = statusCode;
            Exception = exception;
        }

        public T Content { get; }

        public Exception Exception { get; }

        public HttpStatusCode StatusCode { get; }
    }

    /// <summary>Marks the workflow objects that own relations (workflows, requests, simple tasks).</summary>
    public interface IRelationsWithProxy
    {
    }
}

namespace DocuWare.Services.Http.Client
{
    /// <summary>The HTTP error of the document server: status code, request and the server's error body.</summary>
    public class HttpClientRequestException : Exception
    {
        public HttpClientRequestException(HttpStatusCode status, Error error = null, string htmlError = null, HttpMethod method = null, Uri uri = null)
            : base(error?.Message ?? ((int)status + " " + status))
        {
            StatusCode = status;
            Error = error;
            HtmlError = htmlError;
            Method = method ?? HttpMethod.Get;
            Uri = uri;
            ReasonPhrase = status.ToString();
        }

        public HttpStatusCode StatusCode { get; }

        public HttpMethod Method { get; }

        public Uri Uri { get; }

        public string ReasonPhrase { get; }

        public string HtmlError { get; }

        public Error Error { get; }
    }

    /// <summary>The error body the document server sends with a failed request.</summary>
    public class Error
    {
        public int StatusCode { get; set; }

        public int InternalCode { get; set; }

        public string Message { get; set; }

        public string Exception { get; set; }

        public string Uri { get; set; }

        public string Method { get; set; }

        public string Status { get; set; }
    }

    /// <summary>An object that knows the HTTP client (and so the base address) it was loaded with.</summary>
    public interface IHttpClientProxy
    {
        HttpClientProxy Proxy { get; }
    }

    /// <summary>The HTTP client an object was loaded with.</summary>
    public class HttpClientProxy
    {
        public HttpClientProxy(Uri baseAddress)
        {
            BaseAddress = baseAddress;
        }

        public Uri BaseAddress { get; }
    }
}

namespace DocuWare.Services.Http.Content
{
    /// <summary>A file to upload: its name and its bytes.</summary>
    public interface IFileUploadInfo
    {
        string Name { get; }

        string ContentType { get; }

        long Length { get; }

        Stream CreateStream();
    }
}
