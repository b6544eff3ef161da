using System.Collections.Generic;
using System.Web;

namespace Valranor.Cloud.AppBase;

/// <summary>
/// HttpFileCollection に依存する、IAppPostedFileCollection の実装
/// </summary>
public class WebAppPostedFileCollection
    : IAppPostedFileCollection
{
    /// <summary>
    /// ファイルのリストです。
    /// </summary>
    private readonly List<IAppPostedFile> files;

        
    /// <summary>
    /// ファイルのキーの配列です。
    /// </summary>
    private readonly string[] allKeys;
        
        
    /// <summary>
    /// 要求されたファイルを参照します。
    /// </summary>
    /// <param name="index"></param>
    public IAppPostedFile this[int index]
    {
        // An index outside 0 to Count - 1 throws ArgumentOutOfRangeException from the list.
        get => files[index];
    }

        
    /// <summary>
    /// アップロードされたファイルの数を取得します。
    /// </summary>
    public int Count => files.Count;

        
    /// <summary>
    /// コレクション内にある、すべての HTTP 入力ファイルの進入パラメータ名を含む文字列配列を取得します。
    /// </summary>
    public string[] AllKeys => allKeys;


    /// <summary>
    /// <see cref="IAppPostedFileCollection" /> クラスの新しいインスタンスを作成します。
    /// </summary>
    /// <param name="request"></param>
    public WebAppPostedFileCollection(
        HttpFileCollection request)
    {
        // Files are wrapped in the source's order, so files[i] matches request[i]. An empty source
        // gives Count 0, not a null list.
        files = new List<IAppPostedFile>();
        for (var i = 0; i < request.Count; i++)
            files.Add(new WebAppPostedFile(request[i]));

        // The keys are taken from the source rather than built from files, so keys and indexes
        // line up only through the source's own order.
        allKeys = request.AllKeys;
    }
}
