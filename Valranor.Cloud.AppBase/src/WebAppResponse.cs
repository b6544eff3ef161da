using System;
using System.Web;

namespace Valranor.Cloud.AppBase;

/// <summary>
/// HttpResponse に依存する、IAppResponse の実装
/// </summary>
public class WebAppResponse
    : IAppResponse
{
    /// <summary>
    /// HttpResponse を所持します。
    /// </summary>
    private readonly HttpResponse response;

        
    /// <summary>
    /// AppCookieCollection を提供します。
    /// </summary>
    private readonly AppCookieCollection cookies;
        
        
    /// <summary>
    /// HttpResponse に依存する、IAppResponse クラスの新しいインスタンスを作成します。
    /// </summary>
    /// <param name="response"></param>
    public WebAppResponse(HttpResponse response)
    {
        this.response = response;
        // The response cookies are wrapped once, and Cookies always returns this same wrapper.
        cookies = new WebAppCookieCollection(
            response.Cookies);
    }

        
    /// <summary>
    /// クライアントへの接続が確立されているかどうかを示す値を取得します。
    /// </summary>
    public bool IsClientConnected
        => response.IsClientConnected;

    /// <summary>
    /// .BufferOutput を設定します。
    /// true の場合、値は応答をバッファーで出力します。
    /// </summary>
    public bool BufferOutput
    {
        // This is write-only. Setting it to false sends output as it is written, so a later Clear
        // has nothing buffered to discard.
        set => response.BufferOutput = value;
    }
        
        
    /// <summary>
    /// .ContentType を取得または設定します。
    /// </summary>
    public string ContentType
    {
        get => response.ContentType;
        set => response.ContentType = value;
    }

    /// <summary>
    /// .ContentLength を取得または設定します。
    /// </summary>
    public long ContentLength
    {
        // With no Content-Length header the lookup gives null, and Convert.ToInt64 turns that into
        // 0. So 0 means either unset or an empty body. A non-numeric header value throws
        // FormatException.
        get => Convert.ToInt64(response.Headers["Content-Length"]);
        // The value is written as plain decimal digits, so 1024 becomes "1024". This fails once
        // the headers have already been sent.
        set => response.AppendHeader(
            "Content-Length", value.ToString("d"));
    }

        
    /// <summary>
    /// クッキーを提供します。
    /// </summary>
    public AppCookieCollection Cookies => cookies;
        
        
    /// <summary>
    /// クライアントの <see cref="System.Web.HttpResponse.Output" /> に
    /// 出力する、文字列ライタを取得します。
    /// </summary>
    public System.IO.TextWriter Output => response.Output;

    /// <summary>
    /// HTTP エンティティ データのバイトをクライアントに送信するために使用される
    /// <see cref="System.Web.HttpResponse.OutputStream" />
    /// </summary>
    public System.IO.Stream OutputStream => response.OutputStream;


    /// <summary>
    /// 結果の設定を行います。
    /// </summary>
    public int StatusCode
    {
        // This is write-only. ASP.NET rejects a status change once the headers have been sent.
        set => response.StatusCode = value;
    }


    /// <summary>
    /// 新しいヘッダ要素をクライアントに出力します。
    /// </summary>
    /// <param name="name"></param>
    /// <param name="value"></param>
    public void AppendHeader(string name, string value)
        => response.AppendHeader(name, value);

    /// <summary>
    /// サーバから応答本体テキストを出力します。
    /// </summary>
    /// <param name="s"></param>
    public void Write(string s)
        => response.Output.Write(s);

    /// <summary>
    /// オブジェクトの値をテキストの書式に置き換えて、
    /// 変換結果を応答本体として出力します。
    /// </summary>
    /// <param name="s"></param>
    /// <param name="arg0"></param>
    public void Write(string s, object arg0)
        => response.Output.Write(s, arg0);

    /// <summary>
    /// オブジェクトの値をテキストの書式に置き換えて、
    /// 変換結果を応答本体として出力します。
    /// </summary>
    /// <param name="s"></param>
    /// <param name="arg0"></param>
    /// <param name="arg1"></param>
    public void Write(string s, object arg0, object arg1)
        => response.Output.Write(s, arg0, arg1);

    /// <summary>
    /// オブジェクトの値をテキストの書式に置き換えて、
    /// 変換結果を応答本体として出力します。
    /// </summary>
    /// <param name="s"></param>
    /// <param name="arg0"></param>
    /// <param name="arg1"></param>
    /// <param name="arg2"></param>
    public void Write(string s, object arg0, object arg1, object arg2)
        => response.Output.Write(s, arg0, arg1, arg2);

    /// <summary>
    /// オブジェクトの値をテキストの書式に置き換えて、
    /// 変換結果を応答本体として出力します。
    /// </summary>
    /// <param name="s"></param>
    /// <param name="arg"></param>
    public void Write(string s, params object[] arg)
        => response.Output.Write(s, arg);

        
    /// <summary>
    /// 要求がコールされると、バッファーのストリームからのすべてのコンテンツを消去します。
    /// </summary>
    public void Clear()
        => response.Clear();


    /// <summary>
    /// <see cref="System.Web.HttpResponse" />.
    /// <see cref="HttpCachePolicy">Cache</see>.
    /// </summary>
    /// <param name="cacheability"></param>
    /// <param name="maxAge"></param>
    public void SetCacheControl(
        HttpCacheability cacheability,
        TimeSpan maxAge)
    {
        // NoCache alone still lets a copy be stored. Adding no-store stops clients and proxies
        // from keeping the response at all. Other cacheability values leave storage unchanged.
        if (cacheability == HttpCacheability.NoCache)
            response.Cache.SetNoStore();
        response.Cache.SetCacheability(cacheability);
        // max-age is sent for every cacheability value, including NoCache.
        response.Cache.SetMaxAge(maxAge);
    }


    /// <summary>
    /// キャッシュの検証に使用するタグとタイムスタンプを設定します。
    /// </summary>
    /// <param name="eTag"></param>
    /// <param name="lastModified"></param>
    public void SetETagLastModified(
        string eTag, DateTime lastModified)
    {
        // HttpCachePolicy accepts an ETag only once per response, so a second call throws
        // InvalidOperationException.
        response.Cache.SetETag(eTag);
        response.Cache.SetLastModified(lastModified);
    }


    /// <summary>
    /// 指定した URL にリダイレクトします。
    /// </summary>
    /// <param name="url"></param>
    public void Redirect(string url)
        => response.Redirect(url);

    /// <summary>
    /// 指定した URL に恒久的にリダイレクトします。
    /// </summary>
    /// <param name="url"></param>
    public void RedirectPermanent(string url)
        => response.RedirectPermanent(url);

        
    /// <summary>
    /// ファイルをクライアントに直接送信します。
    /// </summary>
    /// <param name="filename"></param>
    public void TransmitFile(string filename)
        => response.TransmitFile(filename);

        
    /// <summary>
    /// データ ファイルの指定した部分を直接 HTTP 出力ストリームに書き込みます。
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="offset"></param>
    /// <param name="length"></param>
    public void TransmitFile(
        string filename, int offset, int length)
        => response.TransmitFile(filename, offset, length);

    /// <summary>
    /// 指定したバイト配列をクライアントに送信します。
    /// </summary>
    /// <param name="buffer"></param>
    public void BinaryWrite(byte[] buffer)
        => response.BinaryWrite(buffer);
}
