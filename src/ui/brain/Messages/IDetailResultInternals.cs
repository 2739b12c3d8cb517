/*
 * Lets a result object be filled from a Newtonsoft.Json JObject through a single setter method.
 */
using Newtonsoft.Json.Linq;
namespace ui.brain.Messages
{
    public interface IDetailResultInternals
    {
        void SetResult(JObject result);
    }
}
