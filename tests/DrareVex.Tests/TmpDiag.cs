using Xunit;
namespace DrareVex.Tests {
public class TmpDiag {
  [Fact] public void Diag() { System.IO.File.WriteAllText("/tmp/diag.txt", Pack.LogSince(0)); }
}}
