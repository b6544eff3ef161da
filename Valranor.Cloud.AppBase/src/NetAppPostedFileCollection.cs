/*
 * Parses a multipart/form-data POST body read directly from an HttpListenerRequest stream.
 * Uploaded files are kept in this collection, and plain fields are added to the caller's form
 * collection. The constructor calls GetMultipartContent in a loop, one part per call. The calls
 * share a 1024-byte buffer and its filled length through ref parameters, so bytes read past one
 * part's closing boundary carry into the next call. Each part's header text is decoded and parsed
 * by ContentDispositionName or FormDispositionName, and IndexOfArray does the byte search for the
 * boundary. Any other request leaves the collection empty with no keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Collections.Specialized;
using System.Net;

namespace Valranor.Cloud.AppBase;

/// <summary>
/// HttpListener に依存する、IAppPostedFileCollection の実装
/// </summary>
public class NetAppPostedFileCollection
    : IAppPostedFileCollection
{
    /// <summary>
    /// ファイルのリストです。
    /// </summary>
    private readonly List<IAppPostedFile> files
        = new();

        
    /// <summary>
    /// ファイルのキーの配列です。
    /// </summary>
    private readonly string[] allKeys;
        
        
    /// <summary>
    /// 要求されたファイルを参照します。
    /// </summary>
    /// <param name="index"></param>
    public IAppPostedFile this[int index] => files[index];

        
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
    /// <param name="form"></param>
    public NetAppPostedFileCollection(
        HttpListenerRequest request,
        NameValueCollection form)
    {
        // The method check is case-sensitive ordinal, while the content type check ignores case;
        // form is only written to on this branch.
        if (request.HttpMethod.Equals("POST")
            && request.ContentType != null
            && request.ContentType.StartsWith("multipart/form-data",
                StringComparison.OrdinalIgnoreCase))
        {
            var encoding = request.ContentEncoding;
                
                
            // Takes the text after the first ';' and then after the first '=', so
            // 'multipart/form-data; boundary=abc' yields '--abc', the marker that opens each part.
            // A header with no ';' or '=' throws IndexOutOfRangeException here.
            var boundary
                = "--" + request.ContentType.Split(
                        new[]{ ';' })[1]
                    .Split(new[]{ '=' })[1];
            var boundaryBytes
                = encoding.GetBytes(boundary);

            var inputStream = request.InputStream;
            var buffer = new byte[1024];
            var bufferLength = 0;

            var multipartContent
                = GetMultipartContent(encoding,
                    boundaryBytes, inputStream, ref buffer, ref bufferLength);

            // Keys are collected in arrival order and duplicates are kept, so AllKeys can hold the
            // same key more than once.
            var fileKeyAddedList
                = new List<string>();
            while (multipartContent != null)
            {
                if (!multipartContent.IsFormData)
                {
                    files.Add(multipartContent);
                    fileKeyAddedList.Add(
                        multipartContent.FileKey);
                }
                else
                {
                    // NameValueCollection.Add appends a further value under an existing name
                    // instead of replacing it.
                    form.Add(multipartContent.FormName,
                        multipartContent.FormValue);
                }
                multipartContent
                    = GetMultipartContent(encoding,
                        boundaryBytes, inputStream,
                        ref buffer, ref bufferLength);
            }

            allKeys
                = fileKeyAddedList.ToArray();
        }
        else
            allKeys = new string[0];
    }
        
        
        
        
    /// <summary>
    /// Returns null at end of stream, at the closing '--boundary--' marker, or when a part yields
    /// no name. The method first scans for the boundary. It then gathers header text up to the
    /// fourth '\n' after the boundary. For a file part, that covers the boundary line,
    /// Content-Disposition, Content-Type and the blank line. For a field without Content-Type, it
    /// also takes the value line. Finally it copies body bytes until the next boundary, leaving
    /// that boundary and what follows at the front of buffer.
    /// </summary>
    private static NetAppPostedFile GetMultipartContent(
        Encoding encoding,
        byte[] boundaryBytes,
        Stream incomingStream,
        ref byte[] buffer,
        ref int bufferLength)
    {
        var boundaryLen = boundaryBytes.Length;
        // Read fills only the space after the carried-over bytes, and the sum counts both.
        var receiveLen = incomingStream.Read(buffer,
            bufferLength, buffer.Length - bufferLength);
        receiveLen += bufferLength;

        var boundaryStart = -1;
        while (boundaryStart < 0)
        {
            if (receiveLen < 1)
                return null; // EOF に達したら終了
            boundaryStart = IndexOfArray(buffer,
                receiveLen, boundaryBytes);
            if (boundaryStart < 0)
            { // まだ境界がある可能性があるので、残しておく
                // With no match, the last boundaryLen bytes move to the front so that a boundary
                // split across two reads can still be found.
                Array.Copy(buffer, receiveLen - boundaryLen,
                    buffer, 0, boundaryLen);
                receiveLen = incomingStream.Read(buffer,
                    boundaryLen, buffer.Length - boundaryLen);
            }
        }

        // 終端の境界 "--boundary--" なら終了
        var endDash = encoding.GetBytes("-")[0];
        // The length check keeps both index reads inside the filled bytes; for example, a 5-byte
        // '--abc' found at 0 needs receiveLen above 6 to test bytes 5 and 6.
        if (boundaryStart + boundaryLen + 1 < receiveLen
            && buffer[boundaryStart + boundaryLen] == endDash
            && buffer[boundaryStart + boundaryLen + 1] == endDash)
            return null;

        // Only the first byte of the encoded '\n' is used, so the search is for a single byte
        // value.
        var startCR = encoding.GetBytes("\n")[0];
        var traceStream = new MemoryStream();
        var pos = 0;
        var findPos = boundaryStart;
        while (pos < 0x04)
        {
            if (receiveLen < 1)
                throw new Exception("Start CR Not Found");
            findPos = Array.IndexOf(buffer, startCR, findPos,
                receiveLen - findPos);
            if (findPos >= 0)
            {
                if (findPos > 0)
                {
                    // The '\n' itself is left out but a preceding '\r' is kept, so lines in
                    // traceStream end up separated by '\r' alone.
                    traceStream.Write(buffer, boundaryStart,
                        findPos - boundaryStart);
                }
                boundaryStart = findPos = findPos + 1;
                pos += 1;
            }
            else
            {
                // No '\n' in the rest of the buffer: the tail is saved, the buffer is refilled
                // from index 0, and the search restarts there.
                traceStream.Write(buffer, boundaryStart,
                    receiveLen - boundaryStart);
                receiveLen = incomingStream.Read(buffer,
                    0, buffer.Length);
                boundaryStart = 0;
                findPos = 0;
            }
        }

        var partsString = encoding.GetString(
            traceStream.ToArray());
        var fileName = ContentDispositionName(partsString,
            out var name, out var contentType);

        NetAppPostedFile ret = null;
        // A part whose header has no filename= value is treated as a plain field.
        if (string.IsNullOrEmpty(fileName))
        {
            var formName = FormDispositionName(partsString,
                out var formValue);
            if (string.IsNullOrEmpty(formName))
                return null; // ふつうありえない
            ret = new NetAppPostedFile(formName, formValue);
        }

        // のこりは、ファイルコンテンツ
        traceStream.SetLength(0);
        // findPos now points just past the fourth '\n', where the part's body begins.
        boundaryStart = findPos;

        if (receiveLen < boundaryStart)
            return null;
        // Body bytes already read are shifted to the front so the boundary search below starts at
        // index 0.
        Array.Copy(buffer, boundaryStart,
            buffer, 0, receiveLen - boundaryStart);
        receiveLen -= boundaryStart;

        while (true)
        {
            boundaryStart = IndexOfArray(buffer,
                receiveLen, boundaryBytes);
            if (boundaryStart >= 0)
            {
                // The two bytes before the boundary are the CRLF that ends the body, so they are
                // left out; an empty body gives boundaryStart 2 and writes nothing.
                if (boundaryStart > 0x02)
                    traceStream.Write(buffer, 0, boundaryStart - 0x02);
                bufferLength = receiveLen - boundaryStart;
                Array.Copy(buffer, boundaryStart, buffer, 0, bufferLength);
                break;
            }

            // 境界が見つからなかったので、
            // 現在のバッファの大部分をファイルストリームにコピーし、
            // 境界の可能性のある長さを残して
            // 次のバッファリングループへ続ける
            if (receiveLen <= boundaryLen) //invalid paket!!
                throw new Exception("Paket Boundary end not found!");
            traceStream.Write(buffer, 0,
                receiveLen - boundaryLen);
            // Holds back boundaryLen bytes so that a boundary straddling two reads is found on the
            // next pass; the read result then adds them back into receiveLen.
            Array.Copy(buffer, receiveLen - boundaryLen,
                buffer, 0, boundaryLen);
            receiveLen = incomingStream.Read(buffer,
                boundaryLen, buffer.Length - boundaryLen) + boundaryLen;
        }
        traceStream.Position = 0;

        // For a plain field, bytes found before the boundary are appended to the value after a
        // CRLF.
        if (ret != null && traceStream.Length > 0)
            ret = new NetAppPostedFile(ret.FormName,
                ret.FormValue + "\r\n"
                + encoding.GetString(traceStream.ToArray()));

        // A file part gets the MemoryStream itself, rewound to 0, as its InputStream, and its
        // length is cast to int.
        return ret ?? new NetAppPostedFile(name, fileName,
            (int)traceStream.Length, contentType,
            traceStream);
    }

    /// <summary>
    /// Linear search within the first len bytes that returns the first matching offset or -1; for
    /// example, len 10 with a 5-byte separator tests offsets 0 through 5.
    /// </summary>
    private static int IndexOfArray(
        byte[] binary, int len, byte[] separator)
    {
        var limit = len - separator.Length;

        for (var pos = 0; pos <= limit; pos++)
        {
            var isMatch = true;
            for (var j = 0; j < separator.Length
                         && isMatch != false; j++)
            {
                isMatch = (binary[pos + j] == separator[j]);
            }
            if (isMatch)
                return pos;
        }
        return -1;
    }

    /// <summary>
    /// Returns the quoted filename= value and sets name and contentType from the same header text.
    /// Each is null unless it is found at an index above 0. The fixed skips count characters: 10
    /// for 'filename="', 6 for 'name="' and 14 for 'Content-Type: '.
    /// </summary>
    private static string ContentDispositionName(
        string content, out string name,
        out string contentType)
    {
        var comparsion = StringComparison.OrdinalIgnoreCase;
        string fileName = null;
        var startPos = content.IndexOf(
            "filename=", comparsion);
        if (startPos > 0)
        {
            startPos += 10;
            fileName = content.Substring(startPos,
                content.IndexOf('"', startPos) - startPos);
        }

        var tmpPos = content.IndexOf("name=",
            comparsion);
        if (tmpPos == startPos - 6)
        {
            // filename= の一部を見つけた場合は、
            //  その後ろの name= を探す
            tmpPos = content.IndexOf("name=",
                tmpPos + 1, comparsion);
        }
        startPos = tmpPos;
        name = null;
        if (startPos > 0)
        {
            startPos += 6;
            name = content.Substring(
                startPos, content.IndexOf('"',
                    startPos) - startPos);
        }

        contentType = null;
        startPos = content.IndexOf("Content-Type",
            comparsion);
        if (startPos > 0)
        {
            startPos += 14;
            contentType = content.Substring(
                startPos, content.IndexOfAny(
                    new char[2] {
                        '\r', '\n' },
                    startPos) - startPos);
        }

        return fileName;
    }

    /// <summary>
    /// Takes the name from the first quoted name= and the value from the text between the last two
    /// '\r' or '\n' characters. With header text such as '--abc\rContent-Disposition: form-data;
    /// name="x"\r\rvalue\r', that gives 'x' and 'value'.
    /// </summary>
    private static string FormDispositionName(
        string content, out string formValue)
        
    {
        var comparison = StringComparison.OrdinalIgnoreCase;
        string name = null;
        var startPos = content.IndexOf(
            "name=", comparison);
        if (startPos > 0)
        {
            startPos += 6;
            name = content.Substring(startPos, 
                content.IndexOf('"', startPos) - startPos);
        }

        var lineSeparators = new[] {'\r', '\n'};
        var lastLineStart = content.LastIndexOfAny(
            lineSeparators);
        var preLf = content.LastIndexOfAny(
            lineSeparators, lastLineStart - 1);
        formValue = content
            .Substring(preLf + 1, lastLineStart - 1 - preLf)
            .Trim(lineSeparators);

        return name;
    }
}
