using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Web;

namespace Valranor.Cloud.AppBase;

/// <summary>
/// HttpListener に依存する、IAppRequest の実装
/// </summary>
public class NetAppRequest
    : IAppRequest
{
    /// <summary>
    /// HttpListenerRequest のインスタンスです。
    /// </summary>
    private readonly HttpListenerRequest request;
        
        
    /// <summary>
    /// AppCookieCollection を提供します。
    /// </summary>
    private readonly AppCookieCollection cookies;

        
    /// <summary>
    /// AppPostedFile を提供します。
    /// </summary>
    private readonly IAppPostedFileCollection posts;
        
        
    /// <summary>
    /// クライアント要求のターゲットの、デコードされた URL を返します。
    /// </summary>
    private string url;


    /// <summary>
    /// 現在の要求に対応した URL です。
    /// </summary>
    private Uri requestUrl;
        
        
    /// <summary>
    /// クエリのキーと値のペアを含む NameValueCollection を取得し、
    /// クエリが指定されていない場合は、空の NameValueCollection を取得します。
    /// </summary>
    private NameValueCollection queryString;
        
        
    /// <summary>
    /// 基本となる URL です。
    /// </summary>
    private readonly Uri baseUrl;
        
        
    /// <summary>
    /// 要求本文に含まれている、すべてのフィードを格納したコレクションです。
    /// </summary>
    private readonly NameValueCollection bodyForms;

        
    /// <summary>
    /// クライアント要求のターゲットの、デコードされた URL を返します。
    /// </summary>
    public string RawUrl => url;

    /// <summary>
    /// 現在の要求に対応した URL に関する情報をオブジェクトで返します。
    /// </summary>
    public Uri Url => requestUrl;

    /// <summary>
    /// クライアントで使用された HTTP メソッドの取得。
    /// </summary>
    public string HttpMethod
        => request.HttpMethod;
        
        
    /// <summary>
    /// クエリのキーと値のペアの、
    /// <see cref="NameValueCollection" />
    /// を取得する値。
    /// </summary>
    public NameValueCollection QueryString
        => queryString;

        
    /// <summary>
    /// フォームのキーと値のペアの、<see cref="NameValueCollection" />
    /// を取得します。
    /// </summary>
    public NameValueCollection Form => bodyForms;

    /// <summary>
    /// HTTP ヘッダー変数の名前/値のコレクションを取得します。
    /// </summary>
    public NameValueCollection Headers
        => request.Headers;
        
        
    /// <summary>
    /// 現在の要求に関して、クライアントによって送信されるコンテンツの長さ
    /// (バイト数) を取得します。
    /// </summary>
    public long ContentLength
        => request.ContentLength64;

    /// <summary>
    /// クライアントによって送信されるコンテンツの MIME タイプを取得します。
    /// </summary>
    public string ContentType => request.ContentType;

    /// <summary>
    /// クライアントによって送信されるコンテンツの本体を読み取る入力ストリームを取得します。
    /// </summary>
    public Stream InputStream => request.InputStream;

    /// <summary>
    /// リモートIPアドレスを取得します。
    /// </summary>
    public string RemoteIPAddress
        => request.RemoteEndPoint.Address.ToString();

        
    /// <summary>
    /// クッキーを提供します。
    /// </summary>
    public AppCookieCollection Cookies => cookies;

    /// <summary>
    /// アップロードされたファイルを提供します。
    /// </summary>
    public IAppPostedFileCollection Files => posts;


    /// <summary>
    /// HttpListener に依存する、IAppRequest クラスの新しいインスタンスを作成します。
    /// </summary>
    /// <param name="request"></param>
    public NetAppRequest(HttpListenerRequest request)
    {
        baseUrl = new Uri(request.Url
            .GetLeftPart(UriPartial.Authority));
        this.request = request;
        requestUrl = request.Url;
        this.url = request.RawUrl;
        queryString = request.QueryString;
        cookies = new NetAppCookieCollection(
            request.Cookies);
        bodyForms = new NameValueCollection();
        posts = new NetAppPostedFileCollection(
            request, bodyForms);
            
            
        if (string.Equals("POST", request.HttpMethod,
                StringComparison.Ordinal)
            && request.HasEntityBody
            && request.ContentType != null
            && request.ContentType.StartsWith(
                "application/x-www-form-urlencoded",
                StringComparison.OrdinalIgnoreCase))
        {
            string body;
            using (var inputStream = request.InputStream)
            {
                using (var readStream
                    = new StreamReader(inputStream,
                        request.ContentEncoding))
                {
                    body = readStream.ReadToEnd();
                }
            }
            if (!string.IsNullOrEmpty(body))
            {
                var posts = body.Split(new[] { '&' });
                foreach (var post in posts)
                {
                    var keyValue = post.Split(new[] { '=' });
                    if (keyValue.Length > 1)
                    {
                        bodyForms.Add(
                            HttpUtility.UrlDecode(keyValue[0]),
                            HttpUtility.UrlDecode(keyValue[1]));
                    }
                    else
                    {
                        bodyForms.Add(
                            HttpUtility.UrlDecode(keyValue[0]),
                            "");
                    }
                }
            }
        }
    }
        
        
    /// <summary>
    /// ルートからの URL 移動が行われたら。
    /// </summary>
    internal void UpdateUrl(string url)
    {
        requestUrl = new Uri(baseUrl, url);
		queryString = HttpUtility.ParseQueryString(
			requestUrl.Query);
    }
}
