/*
 * Delegate type: given context, entity, rid and file, writes into a MemoryStream and returns bool.
 */
using Valranor.Cloud.AppBase;
using AppContext = Valranor.Cloud.AppBase.AppContext;
using System;
using System.IO;

namespace Valranor.Cloud.Render
{
  public delegate bool WriteFileDataToOutput(AppContext context, string entity, string rid, string file, MemoryStream writeOutput);
}
