// Stand-in for the Enterprise Library configuration types that the backing store (src/StateMirror.BackingStore) names.
using System;

namespace Microsoft.Practices.EnterpriseLibrary.Common.Configuration
{
    /// <summary>Names the configuration element type of a provider.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigurationElementTypeAttribute : Attribute
    {
        private Type _configurationType;

        public ConfigurationElementTypeAttribute(Type configurationType)
        {
            _configurationType = configurationType;
        }

        public Type ConfigurationType
        {
            get { return _configurationType; }
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Caching.Configuration
{
    /// <summary>Configuration of a custom backing store.</summary>
    public class CustomCacheStorageData
    {
    }
}
