/*
 * Two host-name constants, inlined at compile time wherever they are referenced.
 */
namespace DaltaNia.Services.Apis
{
    internal static class ApiConstSettings
    {
        public const string MgHost = "api.adservice.example";
        public const string FeedbackHost = "feedback.adservice.example";
    }
}
