/*
 * Pairs a module and key with the value found for them. A new query starts as not valid with an
 * empty value, and Updater fills in both fields.
 */
namespace RENDANOR.masp1.Shared.Base
{
    public class UpdateQuery
    {
        public string RequestModule;
        public string RequestKey;
        public bool ResponseValid;
        public string ResponseValue;

        public UpdateQuery(string requestModule, string requestKey)
        {
            RequestModule = requestModule;
            RequestKey = requestKey;
            ResponseValid = false;
            ResponseValue = string.Empty;
        }
    }
}
