/*
 * Maps serialized type names to and from short names. Writing emits only the class name, with no
 * assembly. Reading rebuilds a full name by putting that short name into TypeFormat, then accepts
 * the resolved type only if it is a concrete IAppAccount.
 */
using System;
using System.Runtime.Serialization;

namespace ZALVIRIO.Configuration.Settings
{
        public class AppSettingsSerializationBinder : SerializationBinder
        {
            public string TypeFormat { get; private set; }

            public AppSettingsSerializationBinder(string typeFormat)
            {
                TypeFormat = typeFormat;
            }

            public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                assemblyName = null;
                typeName = serializedType.Name;
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                // For example, the format "Namespace.{0}" with the name "AppAccount" gives
                // "Namespace.AppAccount"; GetType then throws if no such type loads.
                string resolvedTypeName = string.Format(TypeFormat, typeName);
                Type resolvedType = Type.GetType(resolvedTypeName, true);

                if (!typeof(IAppAccount).IsAssignableFrom(resolvedType) || resolvedType.IsAbstract)
                    throw new SerializationException("Type \"" + resolvedTypeName + "\" is not an app account type.");

                return resolvedType;
            }
        }
}
