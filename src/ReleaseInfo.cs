/*
 * Holds the data describing a release build: version, architecture, download URL, SHA-256 hash,
 * size and signature.
 */
using System;using System.IO;using System.Net.Http;using System.Runtime.Serialization;using System.Runtime.Serialization.Json;using System.Text;using System.Threading.Tasks;using System.Windows.Forms;
namespace billiard
{
 public sealed class ReleaseInfo
 {
  public string version{get;set;}
  public string architecture{get;set;}
  public string url{get;set;}
  public string sha256{get;set;}
  /// <summary>
  /// Size as a long, so values above the int range still fit.
  /// </summary>
  public long size{get;set;}
  public string signature{get;set;}
 }
}
