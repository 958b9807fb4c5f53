/*
 * Names the two places an update can come from: website or server.
 */
namespace ElreTix.Services.Updates;

public enum UpdateSource
{
    Website,
    Server
}
