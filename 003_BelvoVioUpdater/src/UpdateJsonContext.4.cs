using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System;
using System.Reflection;

namespace BelvoVio.Updater
{
    /// <summary>
    /// System text Json source generation context. Provides optimized serialization for native AOT and trimming.
    /// </summary>
    public partial class UpdateJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the property metadata for ForkRequest. The Getter delegates are used for reading
        /// values, and AttributeProviderFactory resolves the property by reflection only when
        /// attributes are requested.
        /// </summary>
        private static JsonPropertyInfo[] ForkRequestPropInit(JsonSerializerOptions options)
        {
            // Every setter throws because the properties are init-only; values reach the object
            // only through the parameterized constructor during deserialization, never by setting
            // a property afterwards.
            var info0 = new JsonPropertyInfoValues<Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ForkRequest),
                Converter = null,
                Getter = static (obj) => ((ForkRequest)obj).Epoch,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Epoch",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(ForkRequest).GetProperty("Epoch", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(Guid), Type.EmptyTypes, null),
            };

            var info1 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ForkRequest),
                Converter = null,
                Getter = static (obj) => ((ForkRequest)obj).Sequence,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sequence",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(ForkRequest).GetProperty("Sequence", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(long), Type.EmptyTypes, null),
            };

            var info2 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ForkRequest),
                Converter = null,
                Getter = static (obj) => ((ForkRequest)obj).ChainToken,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ChainToken",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(ForkRequest).GetProperty("ChainToken", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(string), Type.EmptyTypes, null),
            };

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ForkRequest),
                Converter = null,
                Getter = static (obj) => ((ForkRequest)obj).BodySha256,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BodySha256",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(ForkRequest).GetProperty("BodySha256", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(string), Type.EmptyTypes, null),
            };

            var info4 = new JsonPropertyInfoValues<byte[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ForkRequest),
                Converter = null,
                Getter = static (obj) => ((ForkRequest)obj).Body,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Body",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(ForkRequest).GetProperty("Body", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(byte[]), Type.EmptyTypes, null),
            };

            // The array index of each property follows the declaration order of the info values
            // above, and the nullability flags set below refer to these indices, so adding or
            // reordering a property means updating the indices as well.
            var properties = new JsonPropertyInfo[5];
            properties[0] = JsonMetadataServices.CreatePropertyInfo<Guid>(options, info0);
            properties[1] = JsonMetadataServices.CreatePropertyInfo<long>(options, info1);
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            // BodySha256 and Body are marked non-nullable on both get and set, so a JSON null for
            // either is rejected on read and a null value is rejected on write, unlike ChainToken,
            // which stays nullable.
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            properties[4] = JsonMetadataServices.CreatePropertyInfo<byte[]>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;
            
            return properties;
        }

        /// <summary>
        /// Writes ForkRequest directly with the Utf8JsonWriter, without going through the
        /// per-property metadata. A null request becomes a JSON null rather than an empty object.
        /// </summary>
        private void ForkRequestSerializeHandler(Utf8JsonWriter writer, ForkRequest? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Properties are written in a fixed order: Epoch, Sequence, ChainToken, BodySha256,
            // Body. The Guid is written in its standard string form.
            writer.WriteString(PropName_epoch, value.Epoch);
            writer.WriteNumber(PropName_sequence, value.Sequence);
            // ChainToken is the only nullable member, so it is always written, either as a string
            // or as an explicit JSON null; the property name is never omitted.
            if (value.ChainToken != null)
            {
            writer.WriteString(PropName_chainToken, value.ChainToken);
            }
            else
            {
                writer.WriteNull(PropName_chainToken);
            }
            writer.WriteString(PropName_bodySha256, value.BodySha256);
            // Body is written as a Base64 string, so the JSON text is about four thirds the byte
            // length, for example 300 bytes become 400 characters. BodySha256 is written
            // separately and is never recomputed here.
            writer.WriteBase64String(PropName_body, value.Body);

            writer.WriteEndObject();
        }
        /// <summary>
        /// Positions must match the ForkRequest constructor's parameter order, since the creator
        /// passes values by index. Names are matched to JSON properties, so reordering the
        /// constructor without updating these positions would bind values to the wrong arguments.
        /// </summary>
        private static JsonParameterInfoValues[] ForkRequestCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Epoch",
                ParameterType = typeof(Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Sequence",
                ParameterType = typeof(long),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "ChainToken",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "BodySha256",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Body",
                ParameterType = typeof(byte[]),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };
        /// <summary>
        /// Gets metadata for the <see cref="LegacyRetirementCommand"/> type.
        /// </summary>
        public JsonTypeInfo<LegacyRetirementCommand> LegacyRetirementCommand{
            // The type info is created on first access and cached, and it is resolved through
            // Options so that any customizations on those options apply. If two threads race here,
            // both may build it, but the last assignment wins.
            get => _LegacyRetirementCommand ??= (JsonTypeInfo<LegacyRetirementCommand>)Options.GetTypeInfo(typeof(LegacyRetirementCommand));
        }

        private JsonTypeInfo<LegacyRetirementCommand> Create_LegacyRetirementCommand(JsonSerializerOptions options)
        {
            // When the options supply a runtime custom converter for this type, that converter's
            // type info is used, and the metadata built below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<LegacyRetirementCommand>(options, out JsonTypeInfo<LegacyRetirementCommand> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<LegacyRetirementCommand>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (args) => new BelvoVio.Updater.LegacyRetirementCommand((System.Guid)args[0], (int)args[1], (int)args[2], (System.DateTimeOffset)args[3]),
                    PropertyMetadataInitializer = _ => LegacyRetirementCommandPropInit(options),
                    ConstructorParameterMetadataInitializer = LegacyRetirementCommandCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(BelvoVio.Updater.LegacyRetirementCommand).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, binder: null, new[] { typeof(System.Guid), typeof(int), typeof(int), typeof(System.DateTimeOffset) }, modifiers: null),
                    SerializeHandler = LegacyRetirementCommandSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<LegacyRetirementCommand>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both paths, whether the type info was built here or came from a
            // runtime custom converter, so that later lookups resolve it back to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] LegacyRetirementCommandPropInit(JsonSerializerOptions options)
        {
            var info0 = new JsonPropertyInfoValues<System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BelvoVio.Updater.LegacyRetirementCommand),
                Converter = null,
                Getter = static (obj) => ((BelvoVio.Updater.LegacyRetirementCommand)obj).MigrationId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MigrationId",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(BelvoVio.Updater.LegacyRetirementCommand).GetProperty("MigrationId", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(System.Guid), Type.EmptyTypes, null),
            };

            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BelvoVio.Updater.LegacyRetirementCommand),
                Converter = null,
                Getter = static (obj) => ((BelvoVio.Updater.LegacyRetirementCommand)obj).ClinicId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ClinicId",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(BelvoVio.Updater.LegacyRetirementCommand).GetProperty("ClinicId", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(int), Type.EmptyTypes, null),
            };

            var info2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BelvoVio.Updater.LegacyRetirementCommand),
                Converter = null,
                Getter = static (obj) => ((BelvoVio.Updater.LegacyRetirementCommand)obj).LegacyGatewayId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LegacyGatewayId",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(BelvoVio.Updater.LegacyRetirementCommand).GetProperty("LegacyGatewayId", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(int), Type.EmptyTypes, null),
            };

            var info3 = new JsonPropertyInfoValues<System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BelvoVio.Updater.LegacyRetirementCommand),
                Converter = null,
                Getter = static (obj) => ((BelvoVio.Updater.LegacyRetirementCommand)obj).RevokedUtc,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RevokedUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(BelvoVio.Updater.LegacyRetirementCommand).GetProperty("RevokedUtc", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, typeof(System.DateTimeOffset), Type.EmptyTypes, null),
            };

            var properties = new JsonPropertyInfo[4];
            properties[0] = JsonMetadataServices.CreatePropertyInfo<System.Guid>(options, info0);
            properties[1] = JsonMetadataServices.CreatePropertyInfo<int>(options, info1);
            properties[2] = JsonMetadataServices.CreatePropertyInfo<int>(options, info2);
            properties[3] = JsonMetadataServices.CreatePropertyInfo<System.DateTimeOffset>(options, info3);
            
            return properties;
        }

        /// <summary>
        /// Writes the command as an object with four members in a fixed order. All of them are
        /// value types, so only the command itself can be null.
        /// </summary>
        private void LegacyRetirementCommandSerializeHandler(Utf8JsonWriter writer, LegacyRetirementCommand? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_migrationId, value.MigrationId);
            writer.WriteNumber(PropName_clinicId, value.ClinicId);
            writer.WriteNumber(PropName_legacyGatewayId, value.LegacyGatewayId);
            // RevokedUtc is written with the writer's default DateTimeOffset format, which keeps
            // the offset instead of converting to UTC.
            writer.WriteString(PropName_revokedUtc, value.RevokedUtc);

            writer.WriteEndObject();
        }
        /// <summary>
        /// Every parameter is required in shape, with no default values, and none of them is
        /// nullable. This order must match the four-argument constructor used by the creator above.
        /// </summary>
        private static JsonParameterInfoValues[] LegacyRetirementCommandCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "MigrationId",
                ParameterType = typeof(System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "ClinicId",
                ParameterType = typeof(int),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "LegacyGatewayId",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "RevokedUtc",
                ParameterType = typeof(System.DateTimeOffset),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };
        /// <summary>
        /// Gets metadata for the <see cref="LegacyRetirementOutcome"/> type.
        /// </summary>
        public JsonTypeInfo<LegacyRetirementOutcome> LegacyRetirementOutcome{
            get => _LegacyRetirementOutcome ??= (JsonTypeInfo<LegacyRetirementOutcome>)Options.GetTypeInfo(typeof(LegacyRetirementOutcome));
        }

        private JsonTypeInfo<LegacyRetirementOutcome> Create_LegacyRetirementOutcome(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<LegacyRetirementOutcome>(options, out JsonTypeInfo<LegacyRetirementOutcome> jsonTypeInfo))
            {
                // The outcome is a value type serialized with the string enum converter, so its
                // members are written as names rather than numbers. ExpandConverter adapts the
                // converter to these options.
                JsonConverter converter = ExpandConverter(typeof(LegacyRetirementOutcome), new JsonStringEnumConverter<LegacyRetirementOutcome>(), options, true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<LegacyRetirementOutcome>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Gets metadata for the <see cref="LegacyRetirementReport"/> type.
        /// </summary>
        public JsonTypeInfo<LegacyRetirementReport> LegacyRetirementReport{
            get => _LegacyRetirementReport ??= (JsonTypeInfo<LegacyRetirementReport>)Options.GetTypeInfo(typeof(LegacyRetirementReport));
        }

        private JsonTypeInfo<LegacyRetirementReport> Create_LegacyRetirementReport(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<LegacyRetirementReport>(options, out JsonTypeInfo<LegacyRetirementReport> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<LegacyRetirementReport>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (args) => new BelvoVio.Updater.LegacyRetirementReport((System.Guid)args[0], (BelvoVio.Updater.LegacyRetirementOutcome)args[1], (string?)args[2]),
                    PropertyMetadataInitializer = _ => LegacyRetirementReportPropInit(options),
                    ConstructorParameterMetadataInitializer = LegacyRetirementReportCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(BelvoVio.Updater.LegacyRetirementReport).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, binder: null, new[] { typeof(System.Guid), typeof(BelvoVio.Updater.LegacyRetirementOutcome), typeof(string) }, modifiers: null),
                    SerializeHandler = LegacyRetirementReportSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<LegacyRetirementReport>(options, objectInfo);
                // Clearing NumberHandling makes this type follow the options' setting instead of a
                // type-level override.
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
