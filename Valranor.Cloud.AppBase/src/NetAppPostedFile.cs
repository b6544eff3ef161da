/*
 * Holds one part of a multipart request body: either an uploaded file with its key, file name,
 * length, content type and body stream, or a plain form field with only a name and value. Each
 * field is set once in a constructor and exposed read-only, and the properties of the group not
 * chosen keep their default values.
 */
using System.IO;

namespace Valranor.Cloud.AppBase;

/// <summary>
/// HttpListener に依存する、IAppPostedFile の実装
/// </summary>
public class NetAppPostedFile
    : IAppPostedFile
{
    private readonly string fileKey;
    private readonly string fileName;
    private readonly int contentLength;
    private readonly string contentType;
    private readonly Stream inputStream;
    private readonly bool isFormData;
    private readonly string formName;
    private readonly string formValue;
    
    public string FileKey => fileKey;
    public string FileName => fileName;
    public int ContentLength => contentLength;
    public string ContentType => contentType;
    public Stream InputStream => inputStream;
    public bool IsFormData => isFormData;
    public string FormName => formName;
    public string FormValue => formValue;

    public NetAppPostedFile(
        string fileKey,
        string fileName,
        int contentLength,
        string contentType,
        Stream inputStream)
    {
        this.fileKey = fileKey;
        this.fileName = fileName;
        this.contentLength = contentLength;
        this.contentType = contentType;
        this.inputStream = inputStream;
    }

    public NetAppPostedFile(
        string formName,
        string formValue)
    {
        this.formName = formName;
        this.formValue = formValue;
        // The file constructor leaves this false, so the flag alone tells which of the two
        // property groups holds data.
        this.isFormData = true;
    }
}
