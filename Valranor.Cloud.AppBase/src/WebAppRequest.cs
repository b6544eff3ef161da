using System;
using System.Collections.Specialized;
using System.IO;
using System.Web;

namespace Valranor.Cloud.AppBase;

/// <summary>
/// HttpRequest に依存する、IAppRequest の実装
/// </summary>
public class WebAppRequest
    : IAppRequest
{
    /// <summary>
    /// AppCookieCollection を提供します。
    /// </summary>
    private readonly AppCookieCollection cookies;

        
    /// <summary>
    /// AppPostedFile を提供します。
    /// </summary>
    private readonly IAppPostedFileCollection posts;
        
        
    /// <summary>
    /// Every pass-through member reads this request on each access. Only Cookies and Files are
    /// built once in the constructor.
    /// </summary>
    private readonly HttpRequest request;

        
    /// <summary>
    /// クライアント要求のターゲットの、デコードされた URL を返します。
    /// </summary>
    public string RawUrl => request.RawUrl;

    /// <summary>
    /// 現在の要求に対応した URL に関する情報をオブジェクトで返します。
    /// </summary>
    public Uri Url => request.Url;

    /// <summary>
    /// クライアントで使用された HTTP メソッドの取得。
    /// </summary>
    public string HttpMethod => request.HttpMethod;
        
        
    /// <summary>
    /// クエリのキーと値のペアの、
    /// <see cref="NameValueCollection" />
    /// を取得する値。
    /// </summary>
    public NameValueCollection QueryString
        => request.QueryString;

        
    /// <summary>
    /// フォームのキーと値のペアの、<see cref="NameValueCollection" />
    /// を取得します。
    /// </summary>
    public NameValueCollection Form => request.Form;

    /// <summary>
    /// HTTP ヘッダー変数の名前/値のコレクションを取得します。
    /// </summary>
    public NameValueCollection Headers => request.Headers;
        
        
    /// <summary>
    /// 現在の要求に関して、クライアントによって送信されるコンテンツの長さ
    /// (バイト数) を取得します。
    /// </summary>
    public long ContentLength => request.ContentLength;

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
        => request.ServerVariables["REMOTE_ADDR"];


    /// <summary>
    /// クッキーを提供します。
    /// </summary>
    public AppCookieCollection Cookies => cookies;

    /// <summary>
    /// アップロードされたファイルを提供します。
    /// </summary>
    public IAppPostedFileCollection Files => posts;
        
        
    /// <summary>
    /// HttpRequest に依存する、IAppRequest クラスの新しいインスタンスを作成します。
    /// </summary>
    /// <param name="request"></param>
    public WebAppRequest(HttpRequest request)
    {
        this.request = request;
        // The cookies are wrapped once here, so Cookies always returns this same wrapper for the
        // life of the instance.
        cookies = new WebAppCookieCollection(
            request.Cookies);
        // Reading request.Files makes ASP.NET parse the posted form body during construction, even
        // if Files is never used. The collection is fixed from this point on.
        posts = new WebAppPostedFileCollection(
            request.Files);
    }
}
