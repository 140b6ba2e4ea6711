/*
 * Pairs a file name with its raw byte content.
 */
namespace OnlineSignerLocal.Model.DTOs
{
  public class SignFilesDto
  {
    public string Name { get; set; }
    public byte[] RawData { get; set; }
  }
}
