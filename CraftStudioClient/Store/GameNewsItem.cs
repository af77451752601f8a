/*
 * Holds one news entry deserialized from JSON, with each field bound to its lowercase key.
 */
using System;
using Newtonsoft.Json;

namespace CraftStudio.Store
{
    class GameNewsItem
    {
        [JsonProperty("title")]
        public string Title; 

        [JsonProperty("datetime")]
        public DateTime DateTime;

        [JsonProperty("text")]
        public string Text;
    }
}
