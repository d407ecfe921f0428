#pragma warning disable CS0162, CS0219, CS1591, CS8073, CS8600, CS8601, CS8602, CS8603, CS8604, CS8618, CS8620, CS8714, CS8762, CS8765, CS8766, CS8767, CS8768, CS8769, CS8770, CS8774, CS8775, SYSLIB1104, SYSLIB1106
namespace BelvoVio.Updater {
    using System;
    using System.Collections.Immutable;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    
    
    public partial class UpdateJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LegacyRetirementReportPropInit(global::System.Text.Json.JsonSerializerOptions options) {
            // The array length must equal the number of properties filled below. An unfilled slot
            // would leave a null entry in the metadata.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];
            
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelvoVio.Updater.LegacyRetirementReport),
                Converter = null,
                Getter = static obj => ((global::BelvoVio.Updater.LegacyRetirementReport)obj).MigrationId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
                PropertyName = "MigrationId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BelvoVio.Updater.LegacyRetirementReport).GetProperty("MigrationId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);
            
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::BelvoVio.Updater.LegacyRetirementOutcome>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelvoVio.Updater.LegacyRetirementReport),
                Converter = null,
                Getter = static obj => ((global::BelvoVio.Updater.LegacyRetirementReport)obj).Outcome,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
                PropertyName = "Outcome",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BelvoVio.Updater.LegacyRetirementReport).GetProperty("Outcome", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::BelvoVio.Updater.LegacyRetirementOutcome), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::BelvoVio.Updater.LegacyRetirementOutcome>(options, info1);
            
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelvoVio.Updater.LegacyRetirementReport),
                Converter = null,
                Getter = static obj => ((global::BelvoVio.Updater.LegacyRetirementReport)obj).Reason,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
                PropertyName = "Reason",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BelvoVio.Updater.LegacyRetirementReport).GetProperty("Reason", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            return properties;
        }
        
        
        private void LegacyRetirementReportSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BelvoVio.Updater.LegacyRetirementReport value)
        {
            // A null report becomes a JSON null and no object is started, so the writer's depth
            // stays balanced.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            
            // Writes the Guid as a quoted string in its standard hyphenated form.
            writer.WriteString(PropName_migrationId, value.MigrationId);
            
            // Outcome goes through its own type info rather than a raw number, so any enum
            // converter configured for LegacyRetirementOutcome applies here too.
            writer.WritePropertyName(PropName_outcome);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Outcome, this.LegacyRetirementOutcome);
            // A null Reason is written as an explicit JSON null rather than omitted, so every
            // report always carries all three keys.
            if (value.Reason != null)
            {
                writer.WriteString(PropName_reason, value.Reason);
            }
            else
            {
                writer.WriteNull(PropName_reason);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Names must match the property names in LegacyRetirementReportPropInit, and Position must
        /// match constructor order, or JSON values bind to the wrong arguments. If a key is
        /// missing, the parameter gets the type's default value, because none of them declare a
        /// default.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LegacyRetirementReportCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "MigrationId",
                    ParameterType = typeof(global::System.Guid),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "Outcome",
                    ParameterType = typeof(global::BelvoVio.Updater.LegacyRetirementOutcome),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "Reason",
                    ParameterType = typeof(global::System.String),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
            };
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelvoVio.Updater.LiveWindow> LiveWindow
        {
            // The type info is resolved through Options once and then cached in the field. Later
            // reads skip the lookup.
            get => _LiveWindow ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelvoVio.Updater.LiveWindow>)Options.GetTypeInfo(typeof(global::BelvoVio.Updater.LiveWindow));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelvoVio.Updater.LiveWindow> Create_LiveWindow(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered on the options for LiveWindow takes precedence, and this
            // whole metadata block is skipped in that case.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BelvoVio.Updater.LiveWindow>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelvoVio.Updater.LiveWindow> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BelvoVio.Updater.LiveWindow>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BelvoVio.Updater.LiveWindow(((global::System.DateTimeOffset)args[0])!, ((global::System.DateTimeOffset)args[1])!),
                    PropertyMetadataInitializer = _ => LiveWindowPropInit(options),
                    ConstructorParameterMetadataInitializer = LiveWindowCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BelvoVio.Updater.LiveWindow).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[]{typeof(global::System.DateTimeOffset), typeof(global::System.DateTimeOffset)}, null),
                    SerializeHandler = LiveWindowSerializeHandler
                };
                
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::BelvoVio.Updater.LiveWindow>(options, objectInfo);
                // The default number handling means numbers inside this type are read and written
                // strictly as JSON numbers.
                jsonTypeInfo.NumberHandling = default;
            }
            
            // This is set on both paths, so the type info is tied to this context even when a
            // runtime converter supplied it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LiveWindowPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            
            // There are two slots, for StartUtc and EndUtc.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelvoVio.Updater.LiveWindow),
                Converter = null,
                Getter = static obj => ((global::BelvoVio.Updater.LiveWindow)obj).StartUtc,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
                PropertyName = "StartUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BelvoVio.Updater.LiveWindow).GetProperty("StartUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info0);
            
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelvoVio.Updater.LiveWindow),
                Converter = null,
                Getter = static obj => ((global::BelvoVio.Updater.LiveWindow)obj).EndUtc,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
                PropertyName = "EndUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BelvoVio.Updater.LiveWindow).GetProperty("EndUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info1);

            return properties;
        }
        
        
        private void LiveWindowSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BelvoVio.Updater.LiveWindow value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            
            // Writes the value in round-trip ISO 8601 form with its offset. Nothing here converts
            // it to UTC, so a non-zero offset is kept as given.
            writer.WriteString(PropName_startUtc, value.StartUtc);
            
            writer.WriteString(PropName_endUtc, value.EndUtc);

            writer.WriteEndObject();
        }

        /// <summary>
        /// The Position values 0 and 1 must line up with args[0] and args[1] in the constructor
        /// delegate in Create_LiveWindow.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LiveWindowCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "StartUtc",
                    ParameterType = typeof(global::System.DateTimeOffset),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "EndUtc",
                    ParameterType = typeof(global::System.DateTimeOffset),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
            };
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelvoVio.Updater.LiveWindow[]> LiveWindowArray
        {
            // The type info is cached after the first lookup, in the same way as the LiveWindow
            // property.
            get => _LiveWindowArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelvoVio.Updater.LiveWindow[]>)Options.GetTypeInfo(typeof(global::BelvoVio.Updater.LiveWindow[]));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelvoVio.Updater.LiveWindow[]> Create_LiveWindowArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BelvoVio.Updater.LiveWindow[]>(options, out var jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::BelvoVio.Updater.LiveWindow[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = LiveWindowArraySerializeHandler
                };
                
                // Only serialization gets a custom handler. Reading an array still goes through
                // the element metadata of LiveWindow.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::BelvoVio.Updater.LiveWindow>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void LiveWindowArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BelvoVio.Updater.LiveWindow[] value)
        {
            // A null array becomes a JSON null. An empty array becomes an empty JSON array.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                // Each element reuses the object handler, so a null element is written as a JSON
                // null inside the array.
                LiveWindowSerializeHandler(writer, value[i]);
            }
            
            writer.WriteEndArray();
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelvoVio.Updater.ServiceUpdateReport> ServiceUpdateReport
        {
            get => _ServiceUpdateReport ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelvoVio.Updater.ServiceUpdateReport>)Options.GetTypeInfo(typeof(global::BelvoVio.Updater.ServiceUpdateReport));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelvoVio.Updater.ServiceUpdateReport> Create_ServiceUpdateReport(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A runtime converter for ServiceUpdateReport replaces all of the metadata below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BelvoVio.Updater.ServiceUpdateReport>(options, out var jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BelvoVio.Updater.ServiceUpdateReport>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BelvoVio.Updater.ServiceUpdateReport(((global::System.String)args[0])!, ((global::System.Boolean)args[1])!, ((global::System.Boolean)args[2])!, ((global::System.Nullable<global::System.DateTimeOffset>)args[3])!),
                    PropertyMetadataInitializer = _ => ServiceUpdateReportPropInit(options),
                    ConstructorParameterMetadataInitializer = ServiceUpdateReportCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BelvoVio.Updater.ServiceUpdateReport).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[]{typeof(global::System.String), typeof(global::System.Boolean), typeof(global::System.Boolean), typeof(global::System.Nullable<global::System.DateTimeOffset>)}, null),
                    SerializeHandler = ServiceUpdateReportSerializeHandler
                };
                
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::BelvoVio.Updater.ServiceUpdateReport>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ServiceUpdateReportPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            
            // There are four slots, one for each property of ServiceUpdateReport, and they are
            // filled in constructor order.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];
            
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelvoVio.Updater.ServiceUpdateReport),
                Converter = null,
                Getter = static obj => ((global::BelvoVio.Updater.ServiceUpdateReport)obj).Version,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
                PropertyName = "Version",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BelvoVio.Updater.ServiceUpdateReport).GetProperty("Version", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Version is marked non-nullable for both reading and writing. When the options
            // respect nullable annotations, a null Version is rejected instead of passing through
            // silently.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelvoVio.Updater.ServiceUpdateReport),
                Converter = null,
                Getter = static obj => ((global::BelvoVio.Updater.ServiceUpdateReport)obj).SecurityFix,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
                PropertyName = "SecurityFix",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BelvoVio.Updater.ServiceUpdateReport).GetProperty("SecurityFix", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);
            
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelvoVio.Updater.ServiceUpdateReport),
                Converter = null,
                Getter = static obj => ((global::BelvoVio.Updater.ServiceUpdateReport)obj).DuringLiveWindow,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
                PropertyName = "DuringLiveWindow",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BelvoVio.Updater.ServiceUpdateReport).GetProperty("DuringLiveWindow", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);
            
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.DateTimeOffset>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BelvoVio.Updater.ServiceUpdateReport),
                Converter = null,
                Getter = static obj => ((global::BelvoVio.Updater.ServiceUpdateReport)obj).StartedUtc,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
                PropertyName = "StartedUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BelvoVio.Updater.ServiceUpdateReport).GetProperty("StartedUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Nullable<global::System.DateTimeOffset>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.DateTimeOffset>>(options, info3);

            return properties;
        }
        
        
        private void ServiceUpdateReportSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BelvoVio.Updater.ServiceUpdateReport value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            
            // Version is written as a plain string. Here a null value would be written as a JSON
            // null, with no check at this point.
            writer.WriteString(PropName_version, value.Version);
            
            writer.WriteBoolean(PropName_securityFix, value.SecurityFix);
            
            writer.WriteBoolean(PropName_duringLiveWindow, value.DuringLiveWindow);
            
            // StartedUtc goes through the Nullable<DateTimeOffset> type info, which writes null
            // when there is no value and an ISO 8601 string otherwise.
            writer.WritePropertyName(PropName_startedUtc);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.StartedUtc, NullableDateTimeOffset);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Only StartedUtc is nullable among the constructor parameters. The two booleans fall back
        /// to false if their keys are missing from the JSON.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ServiceUpdateReportCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "Version",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "SecurityFix",
                    ParameterType = typeof(bool),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "DuringLiveWindow",
                    ParameterType = typeof(bool),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "StartedUtc",
                    ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
            };
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelvoVio.Updater.UpdateHeartbeatV2> UpdateHeartbeatV2
        {
            // The type info is cached after the first lookup through Options, like the other
            // public type info properties.
            get => _UpdateHeartbeatV2 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BelvoVio.Updater.UpdateHeartbeatV2>)Options.GetTypeInfo(typeof(global::BelvoVio.Updater.UpdateHeartbeatV2));
        }
    }
}
#pragma warning restore CS0162, CS0219, CS1591, CS8073, CS8600, CS8601, CS8602, CS8603, CS8604, CS8618, CS8620, CS8714, CS8762, CS8765, CS8766, CS8767, CS8768, CS8769, CS8770, CS8774, CS8775, SYSLIB1104, SYSLIB1106
