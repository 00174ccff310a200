/*
 * How a memory log download ended.
 */
namespace dradavio.Models;

public enum DownloadResult
{
    Completed,
    Canceled,
    Error
}
