/*
 * Two ways to sign in: email with password, or an API key.
 */
using ElreTix.Models;

namespace ElreTix.Services;

public enum DrarotecAuthMode
{
    EmailPassword = 0,
    ApiKey = 1,
}
