/*
 * Three choices for how a case proceeds: analyse, upload only, or cancel, each with a fixed
 * number.
 */
namespace ElreTix.Services;

public enum CbctDecision
{
    Analyze = 0,
    UploadOnly = 1,
    Cancel = 2,
}
