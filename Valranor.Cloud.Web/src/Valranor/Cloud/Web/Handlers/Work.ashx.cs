/*
 * Turns posted form values into an ActionRequest whose Input is a Record for the named entity,
 * sends it through AuthHelper.PerformRequest and writes the ActionResponse back. Requests without
 * entityName or actionName are rejected before anything is sent, and the session id is attached
 * before any branch runs. Edit may require a validation value checked by Draw.IsValid. Delete and
 * GetOption send one request per comma-separated id, GetOptions sends one per pipe-separated key
 * name, and Upload sends each posted file in chunks of at most MAX_UPLOAD_SIZE bytes. Any other
 * action collects fields, the optional id, posted files and an optional layout filter, then
 * DrawAction writes either the response or returned bytes as a file through WriteFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Web;
using Valranor.Cloud.AppBase;
using Valranor.Cloud.Web.Common;
using Valranor.Cloud.Web.ActionServiceReference;
using AppContext = Valranor.Cloud.AppBase.AppContext;

namespace Valranor.Cloud.Web.Handlers
{
    public class Work : IHttpHandler
    {
        // Dùng để xử lý các thao tác trong module ở backend
        private const string WORK_KEY = "work";
        private const string WORK_DATA_KEY = "data";
        /// <summary>
        /// Chunk size for Upload: 10485760 = 10 * 1024 * 1024 bytes, so each request carries at
        /// most this many file bytes.
        /// </summary>
        private const int MAX_UPLOAD_SIZE = 10485760;

        /// <summary>
        /// Returning true lets ASP.NET reuse one instance; the class has no instance fields, and
        /// all per-request values live in locals of static methods.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The passed HttpContext is not used; all work goes through AppContext.Current.
        /// </summary>
        public void ProcessRequest(System.Web.HttpContext context)
        {
            ProcessAppRequest(AppContext.Current);
        }

        private static void ProcessAppRequest(AppContext context)
        {
            var entityName = context.Request.Form["entityName"];
            if (string.IsNullOrEmpty(entityName))
            {
                AuthHelper.WriteResponse(context, new ActionResponse { ErrorMessage = "Đối tượng không được phép để trống" });
                return;
            }
            var action = context.Request.Form["actionName"];
            if (string.IsNullOrEmpty(action))
            {
                AuthHelper.WriteResponse(context, new ActionResponse { ErrorMessage = "Thao tác không được phép để trống" });
                return;
            }
            var request = new ActionRequest()
            {
                ActionName = action,
            };
            var data = new Record
            {
                EntityName = entityName
            };
            // Must run before the Edit branch, which builds its cache key from request.SessionId.
            AuthHelper.ApplySessionId(context, request);
            request.Input = data;
            var response = new ActionResponse();

            switch (action)
            {
                case BackendActionServices.Edit:
                    data.Fields = GetInputFields(context);
                    // The cache entry is keyed by entityName + SessionKey + SessionId; when one
                    // exists, the edit must carry a File_Mngr_Key field whose value Draw.IsValid
                    // accepts against it.
                    var validationKey = context.Cache[entityName + ActionServices.SessionKey + request.SessionId] as string;
                    // Xác thực ở đây
                    if (!string.IsNullOrEmpty(validationKey))
                    {
                        var checkFields = new List<Field>(data.Fields);
                        // Match on the field key is ordinal and case-sensitive; only the first
                        // matching field is checked and removed.
                        var key = checkFields.Find((f) => f.Key.Equals(ActionServices.File_Mngr_Key, StringComparison.Ordinal));
                        // A missing or rejected validation field ends the request with an error,
                        // and nothing is sent to the backend.
                        if (key == null || !Draw.IsValid(context, validationKey, Convert.ToString(key.Value)))
                        {
                            AuthHelper.WriteResponse(context, new ActionResponse { ErrorMessage = "Thông tin thay đổi không hợp lệ" });
                            return;
                        }
                        // The validation field is stripped so it is not sent to the backend as
                        // record data.
                        checkFields.Remove(key);
                        data.Fields = checkFields.ToArray();
                    }
                    response = AuthHelper.PerformRequest(request);
                    AuthHelper.WriteResponse(context, response);
                    break;
                case BackendActionServices.Delete:
                    Field[] keyValues = GetInputFields(context);
                    var keys = context.Request.Form["Ids"];
                    // Delete needs both at least one parsed input field and a non-empty Ids value.
                    if (keyValues.Length == 0 || string.IsNullOrEmpty(keys))
                    {
                        AuthHelper.WriteResponse(context, new ActionResponse { ErrorMessage = "Thông tin cần xóa không hợp lệ" });
                        return;
                    }
                    // Slot 0 is reserved for the key field and the parsed fields are shifted to
                    // start at index 1; with 2 input fields the array has length 3.
                    data.Fields = new Field[keyValues.Length + 1];
                    keyValues.CopyTo(data.Fields, 1);
                    data.Fields[0] = new Field() { Key = entityName + ActionServices.Key_Lbl };
                    // The same Field object is reused and only its Value changes, so Ids "5,7"
                    // sends two requests with key values "5" then "7"; only the last response is
                    // written back.
                    foreach (var k in keys.Split(','))
                    {
                        data.Fields[0].Value = k;
                        response = AuthHelper.PerformRequest(request);
                    }
                    AuthHelper.WriteResponse(context, response);
                    break;
                case BackendActionServices.GetOption:
                    var aKey = context.Request.Form["Id"];
                    if (string.IsNullOrEmpty(aKey))
                    {
                        AuthHelper.WriteResponse(context, new ActionResponse { ErrorMessage = "Thông tin không hợp lệ" });
                        return;
                    }
                    data.Fields = new[]
                    {
                        new Field()
                        {
                            Key = entityName + ActionServices.Key_Lbl
                        },
                    };
                    // Same per-id loop as Delete, but the record carries only the key field.
                    foreach (var k in aKey.Split(','))
                    {
                        data.Fields[0].Value = k;
                        response = AuthHelper.PerformRequest(request);
                    }
                    AuthHelper.WriteResponse(context, response);
                    break;
                case BackendActionServices.GetOptions:
                    aKey = context.Request.Form["Ids"];
                    var keyName = context.Request.Form["KeyName"];
                    if (string.IsNullOrEmpty(aKey) || string.IsNullOrEmpty(keyName))
                    {
                        AuthHelper.WriteResponse(context, new ActionResponse { ErrorMessage = "Thông tin không hợp lệ" });
                        return;
                    }
                    // The key field carries the whole Ids string unsplit, while field 1 takes one
                    // key name per request.
                    data.Fields = new[]
                    {
                        new Field()
                        {
                            Key = entityName + ActionServices.Key_Lbl
                            ,Value = aKey
                        },
                        new Field()
                        {
                            Key = ActionServices.Key_Name
                        },
                    };
                    // KeyName "a|b" sends two requests, with field 1 set to "a" then "b"; only the
                    // last response is written.
                    foreach (var k in keyName.Split('|'))
                    {
                        data.Fields[1].Value = k;
                        response = AuthHelper.PerformRequest(request);
                    }
                    AuthHelper.WriteResponse(context, response);
                    break;
                case BackendActionServices.Upload:
                    aKey = context.Request.Form["Id"];
                    // Upload needs an Id and at least one posted file.
                    if (string.IsNullOrEmpty(aKey) || context.Request.Files.Count == 0)
                    {
                        AuthHelper.WriteResponse(context, new ActionResponse { ErrorMessage = "Chọn tệp và thực hiện đầy đủ thao tác tải lên" });
                        return;
                    }
                    for (var fileIndex = 0; fileIndex < context.Request.Files.Count; ++fileIndex)
                    {
                        var file = context.Request.Files[fileIndex];
                        // Field positions are fixed: index 4 receives the chunk bytes and index 5
                        // its start offset, both reassigned per chunk below.
                        data.Fields = new[]
                        {
                            new Field() 
                            {
                                Key = entityName + ActionServices.Key_Lbl, 
                                Value = aKey
                            }
                            , new Field() 
                            {
                                Key = Actions.Backend.TempFileServices.File_Name, 
                                Value = Path.GetFileName(file.FileName)
                            }
                            , new Field() 
                            {
                                Key = Actions.Backend.TempFileServices.File_Size_Key, 
                                Value = file.ContentLength
                            }
                            ,new Field()
                            {
                                Key = Actions.Backend.TempFileServices.File_Path_Key,
                                Value = "temp"
                            }
                            ,new Field()
                            {
                                Key = Actions.Backend.TempFileServices.File_Data_Key,
                            }
                            ,new Field()
                            {
                                Key = Actions.Backend.TempFileServices.File_Start_Pos_Key,
                            }
                        };
                        using(var reader = new BinaryReader(file.InputStream))
                        {
                            var i = 0;
                            // Full chunks are sent while more than MAX_UPLOAD_SIZE bytes remain.
                            // For 26214400 bytes, chunks start at 0 and 10485760, and then a final
                            // 5242880-byte chunk starts at 20971520. A file of exactly 10485760
                            // bytes, or an empty file, goes in the single final request.
                            for (; file.ContentLength - i > MAX_UPLOAD_SIZE; i += MAX_UPLOAD_SIZE)
                            {
                                data.Fields[4].Value = reader.ReadBytes(MAX_UPLOAD_SIZE);
                                data.Fields[5].Value = i;
                                request.Input = data;
                                response = AuthHelper.PerformRequest(request);
                                // An error on any full chunk stops the whole upload and returns
                                // that error; the final chunk's response is only written if it
                                // belongs to the last file.
                                if (!string.IsNullOrEmpty(response.ErrorMessage))
                                {
                                    AuthHelper.WriteResponse(context,response);
                                    return;
                                }
                            }
                            
                            data.Fields[4].Value = reader.ReadBytes(file.ContentLength - i);
                            data.Fields[5].Value = i;
                            request.Input = data;
                            response = AuthHelper.PerformRequest(request);
                        }
                    }
                    AuthHelper.WriteResponse(context,response);
                    break;
                default:
                    // Any other action name is passed through, with Id optional.
                    var id = context.Request.Form["Id"];

                    var kValues = new List<Field>(GetInputFields(context));
                    if (!string.IsNullOrEmpty(id))
                    {
                        kValues.Add(new Field { Key = entityName + ActionServices.Key_Lbl, Value = id });
                    }

                    // AllKeys[i] gives the form key of Files[i], so each file's bytes are added
                    // under the name it was posted with.
                    for (var i = 0; i < context.Request.Files.Count; ++i)
                    {
                        var file = context.Request.Files[i];
                        var fileKey = context.Request.Files.AllKeys[i];
                        if (file != null)
                        {
                            byte[] val;
                            using (var reader = new BinaryReader(file.InputStream))
                            {
                                val = reader.ReadBytes(file.ContentLength);
                            }

                            kValues.Add(new Field { Key = fileKey, Value = val });
                        }
                    }

                    // Layout text is converted by QueryStringParser.BuildFilter and added under
                    // the Layout key.
                    var layout = context.Request.Form["Layout"];
                    if (!string.IsNullOrEmpty(layout))
                    {
                        kValues.Add(new Field
                        {
                            Key = ActionServices.Layout,
                            Value = QueryStringParser.BuildFilter(layout)
                        });
                    }
                    data.Fields = kValues.ToArray();
                    // DrawAction performs the request itself; no request is sent earlier in this
                    // branch.
                    Work.DrawAction(request, context);
                    break;
            }
        }

        /// <summary>
        /// Đoc và chuyển tham số từ request sang dữ liệu của đối tược EntityObject
        /// </summary>
        private static Field[] GetInputFields(AppContext context)
        {
            // fieldPrefix holds query-string-style text whose pairs become the record fields.
            var prefix = context.Request.Form["fieldPrefix"];
            IDictionary<string, string> keys = QueryStringParser.ParseQueryString(prefix, false);
            // A missing or empty result gives an empty array, which Delete treats as invalid
            // input.
            if (keys == null || keys.Count == 0)
            {
                return new Field[0];
            }
            Field[] fields = new Field[keys.Count];
            int i = 0;
            foreach (var key in keys)
            {
                // Empty values are sent as null rather than as empty strings.
                fields[i] = new Field() { Key = key.Key, Value = string.IsNullOrEmpty(key.Value) ? null : key.Value };
                ++i;
            }

            return fields;
        }

        private static void DrawAction(ActionRequest request, AppContext context)
        {
            // The request is always performed before deciding how to write the result.
            var response = AuthHelper.PerformRequest(request);
            // Clears anything already buffered, so only what follows reaches the client.
            context.Response.Clear();

            var fName = context.Request.Form[ActionServices.File_Mngr_Key];
            // Without a File_Mngr_Key form value the response is written normally, even if it
            // contains bytes.
            if (string.IsNullOrEmpty(fName))
            {
                AuthHelper.WriteResponse(context, response);
                return;
            }

            // Errors are returned as a normal response rather than as a file.
            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                AuthHelper.WriteResponse(context, response);
                return;
            }

            // When no MIME_TYPE is posted, the default type also makes WriteFile add an attachment
            // header.
            var cType = context.Request.Form["MIME_TYPE"];
            if (string.IsNullOrEmpty(cType))
            {
                cType = "application/force-download";
            }
            // A Record output is searched for the first field keyed "file_data", and its value is
            // written as the file.
            var output = response.Output as Record;
            if(output != null)
            {
                foreach(var outField in output.Fields)
                {
                    if(outField.Key.Equals("file_data"))
                    {
                        WriteFile(context, outField.Value as byte[], fName, cType);
                        return;
                    }
                }
            }

            // Otherwise the output itself must be a byte array; any other output falls back to the
            // normal response.
            var data = response.Output as byte[];
            if (data == null)
            {
                AuthHelper.WriteResponse(context, response);
                return;
            }
            
            WriteFile(context, data, fName, cType);
        }

        private static void WriteFile(AppContext context, byte[] output, string fileName, string cType)
        {
            // Type, length and headers are set before the body is written.
            context.Response.ContentType = cType;
            context.Response.ContentLength = output.LongLength;
            context.Response.AppendHeader("X-Content-Type-Options", "nosniff");
            context.Response.AppendHeader("Content-Security-Policy", "sandbox");
            // Only the default type gets a Content-Disposition attachment header with the file
            // name; other types are sent without a file name.
            if (cType.Equals("application/force-download", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.AppendHeader("Content-Disposition", "attachment;filename=" + fileName);
            }
            // If temp_file_key is posted, a "download" cookie carrying that value is added to the
            // response.
            var ckFile = context.Request.Form["temp_file_key"];
            if (!string.IsNullOrEmpty(ckFile))
            {
                var ck = new AppCookie("download", ckFile);
                context.Response.Cookies.Add(ck);
            }
            context.Response.BinaryWrite(output);
        }
    }
}
