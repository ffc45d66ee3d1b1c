namespace EvteTo.Deem.Common {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Text;
    using Newtonsoft.Json;
    using EvteTo.Deem.Common.Utils;

    /// <summary>
    /// Remote configuration settings of the agent.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class DeemRemoteConfig : ValueObject
    {
        /// <summary>
        /// Fallback used before any remote config is received: the agent starts disabled, with a 10
        /// second refresh and no entities, so ToString and equality never meet a null global config
        /// here.
        /// </summary>
        public static readonly DeemRemoteConfig Default = new DeemRemoteConfig
        {
            DeemEnabled = false,
            DeemAgentGlobalConfig = new DeemAgentGlobalConfig
            {
                RefreshIntervalSeconds = 10,
                EnabledEntities = Array.Empty<string>()
            }
        };

        public override bool Equals(object obj)
        {
            // The exact type check keeps equality symmetric: a subclass instance never compares
            // equal to a base instance, whichever side the call starts from.
            if (obj is DeemRemoteConfig other && other.GetType() == typeof(DeemRemoteConfig))
            {
                if (this.DeemEnabled != other.DeemEnabled)
                {
                    return false;
                }

                // Both null counts as equal, but if only this side is null the method falls
                // through to false even when the other side is null too.
                if (this.DeemAgentGlobalConfig == null && other.DeemAgentGlobalConfig == null)
                {
                    return true;
                }

                if (this.DeemAgentGlobalConfig != null)
                {
                    // PrivacyConfig is ignored here, so two configs differing only in privacy
                    // settings compare equal, although GetEqualityComponents lists it.
                    return this.DeemAgentGlobalConfig.Equals(other.DeemAgentGlobalConfig);
                }
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Hash includes base.GetHashCode, which is built from the equality components and so
            // from PrivacyConfig as well.
            return HashCode.Combine(base.GetHashCode(), this.DeemEnabled, this.DeemAgentGlobalConfig);
        }

        [JsonProperty("deem_enabled")]
        public bool DeemEnabled { get; set; }

        [JsonProperty("deem_agent_global_config")]
        public DeemAgentGlobalConfig DeemAgentGlobalConfig { get; set; }

        [JsonProperty("privacy_config")]
        public PrivacyConfig PrivacyConfig { get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{nameof(this.DeemEnabled)} = {this.DeemEnabled}");
            // Throws NullReferenceException when the global config is missing, as it can be after
            // deserializing a response without that field.
            sb.AppendLine($"RefreshIntervalSeconds = {this.DeemAgentGlobalConfig.RefreshIntervalSeconds}");
            sb.AppendLine($"EnabledEntities = {string.Join(",", this.DeemAgentGlobalConfig.EnabledEntities)}");
            return sb.ToString();
        }

        /// <summary>
        /// Gets the equality components (required by <see cref="ValueObject.Equals"/> implementation).
        /// </summary>
        protected override IEnumerable<object> GetEqualityComponents()
        {
            yield return this.DeemEnabled;
            yield return this.DeemAgentGlobalConfig;
            yield return this.PrivacyConfig;
        }
    }

    /// <summary>
    /// Configs of global Setting options
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class DeemAgentGlobalConfig : ValueObject
    {
        public override bool Equals(object obj)
        {
            if (obj is DeemAgentGlobalConfig other && other.GetType() == typeof(DeemAgentGlobalConfig))
            {
                if (this.RefreshIntervalSeconds != other.RefreshIntervalSeconds)
                {
                    return false;
                }

                // Entities are compared as sets, so order and duplicates do not matter:
                // ["a","b","a"] equals ["b","a"]. A null EnabledEntities on either side throws.
                HashSet<string> allowedEntities = new HashSet<string>(this.EnabledEntities);
                HashSet<string> otherAllowedEntities = new HashSet<string>(other.EnabledEntities);
                return allowedEntities.SetEquals(otherAllowedEntities);
            }

            return false;
        }

        public override int GetHashCode()
        {
            int entitiesHashCode = this.RefreshIntervalSeconds;
            // Each distinct entity is folded in once and in no order, so configs equal as sets
            // hash the same, for example ["a","b","a"] and ["b","a"].
            foreach (var enableEntity in this.EnabledEntities.Distinct())
            {
                entitiesHashCode ^= enableEntity.GetHashCode();
            }

            return entitiesHashCode;
        }

        [JsonProperty("refresh_interval_seconds")]
        public int RefreshIntervalSeconds { get; set; }

        [JsonProperty("enabled_entities")]
        public string[] EnabledEntities { get; set; }

        /// <summary>
        /// Gets the equality components (required by <see cref="ValueObject.Equals"/> implementation).
        /// </summary>
        protected override IEnumerable<object> GetEqualityComponents()
        {
            yield return this.RefreshIntervalSeconds;
            foreach (var e in this.EnabledEntities)
            {
                yield return e;
            }
        }
    }

    /// <summary>
    /// Config for privacy settings
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class PrivacyConfig : ValueObject
    {
        /// <summary>
        /// Gets the equality components (required by <see cref="ValueObject.Equals"/> implementation).
        /// </summary>
        protected override IEnumerable<object> GetEqualityComponents()
        {
            // Carries no state, so every PrivacyConfig yields the same single component.
            yield return null;
        }
    }

    /// <summary>
    /// Wrapper class. This is needed for Newtonsoft to correctly deserialize the response.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class DeemRemoteConfigJson
    {
        /// <summary>
        /// The server response wraps the config under a "data" field.
        /// </summary>
        [JsonProperty("data")]
        public DeemRemoteConfig Data { get; set; }
    }

    /// <summary>
    /// Defines all the configuration parameters needed for TLM
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class DeemTlmConfig
    {
        /// <summary>
        /// Local telemetry storage settings, not deserialized from the remote payload.
        /// </summary>
        public bool Enabled { get; set; }

        public string DatabasePath { get; set; }
    }
}
