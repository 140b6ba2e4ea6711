/*
 * Pairs a file name with its raw byte content, one file per instance.
 */
namespace OnlineSignerLocal.Model.DTOs
{
  public class FileDetailDto
  {
    public string Name { get; set; }
    public byte[] RawData { get; set; }
  }
}
