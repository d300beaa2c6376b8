using System.Collections.Generic;

namespace PDF2WordUI
{
    /// <summary>
    /// The JSON of the licence token's app_metadata claim: the features the account may use, each
    /// with its expiration in Unix seconds. The names are lowercase, as the claim names them.
    /// </summary>
    public class AppMetadata
    {
        public List<Feature> features { get; set; }

        public class Feature
        {
            public string name { get; set; }
            public long expiration { get; set; }
        }
    }
}
