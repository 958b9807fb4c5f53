/*
 * A license server's URL, optional name and status, and its total and used seats.
 */
using License.Core;
using System.Security.Cryptography;
using static ElreTix.Licensing.ServerSeatInfo;

namespace ElreTix.Licensing
{
    public sealed record ServerSeatInfo(
        string ServerUrl,
        string? ServerName,
        string? ServerStatus,
        int SeatsTotal,
        int SeatsUsed
    );
}
