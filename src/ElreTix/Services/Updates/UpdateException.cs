/*
 * Declares an exception for update failures, carrying a message and an optional inner cause.
 */
namespace ElreTix.Services.Updates;

public sealed class UpdateException(string message, Exception? inner = null) : Exception(message, inner);
