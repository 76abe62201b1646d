using Newtonsoft.Json;

namespace FendaLix
{
    /// <summary>
    /// The signed-in user's profile from the accounts site.
    /// </summary>
    public class UserProfile
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }
    }
}
