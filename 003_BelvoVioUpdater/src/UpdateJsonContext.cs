#pragma warning disable CS0618 // Type or member is obsolete

namespace BelvoVio.Updater
{
    using System;
    using System.Buffers;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;

    public partial class UpdateJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// The five entries here must stay in the same order as the writes in the serialize handler
        /// and the constructor parameters, because reading binds each JSON member to a constructor
        /// argument by name and position.
        /// </summary>
        private static JsonPropertyInfo[] AppSlotsPropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of members described below; a mismatch leaves
            // a null slot or overflows the array.
            var properties = new JsonPropertyInfo[5];
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AppSlots),
                Converter = null,
                Getter = static obj => ((AppSlots)obj).Current,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Current",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AppSlots).GetProperty("Current", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Every setter in this record throws, so reading relies entirely on the constructor
            // path; the setters are only reachable if something tries to assign after
            // construction.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Property is manually specified so default condition checks will be omitted.
            properties[0].IsGetNullable = false;
            // Current is declared non-nullable for both get and set, so a JSON null for it is
            // treated as a nullability violation when nullable annotations are respected.
            properties[0].IsSetNullable = false;
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AppSlots),
                Converter = null,
                Getter = static obj => ((AppSlots)obj).Previous,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Previous",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AppSlots).GetProperty("Previous", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Previous has no nullability flags set here, matching its constructor parameter being
            // marked nullable, so a JSON null is accepted for it.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            var info2 = new JsonPropertyInfoValues<AppSlot[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AppSlots),
                Converter = null,
                Getter = static obj => ((AppSlots)obj).Installed,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Installed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AppSlots).GetProperty("Installed", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(AppSlot[]), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            // Property is manually specified so default condition checks will be omitted.
            properties[2].IsGetNullable = false;
            // Installed is declared non-nullable for both get and set.
            properties[2].IsSetNullable = false;
            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AppSlots),
                Converter = null,
                Getter = static obj => ((AppSlots)obj).SecurityFloor,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SecurityFloor",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AppSlots).GetProperty("SecurityFloor", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            // Property is manually specified so default condition checks will be omitted.
            properties[3].IsGetNullable = false;
            // SecurityFloor is declared non-nullable for both get and set.
            properties[3].IsSetNullable = false;
            var info4 = new JsonPropertyInfoValues<string[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AppSlots),
                Converter = null,
                Getter = static obj => ((AppSlots)obj).FlipBackUsed,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FlipBackUsed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AppSlots).GetProperty("FlipBackUsed", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string[]), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            // Property is manually specified so default condition checks will be omitted.
            properties[4].IsGetNullable = false;
            // FlipBackUsed is declared non-nullable for both get and set.
            properties[4].IsSetNullable = false;
            return properties;
        }

        /// <summary>
        /// The write order here is Current, Previous, Installed, SecurityFloor, FlipBackUsed,
        /// fixing the member order of the written JSON.
        /// </summary>
        private void AppSlotsSerializeHandler(Utf8JsonWriter writer, AppSlots value)
        {
            // A null instance is written as a JSON null literal rather than an empty object, so a
            // reader gets null back for the whole value instead of a record with defaulted
            // members.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_current, value.Current);
            writer.WriteString(PropName_previous, value.Previous);
            writer.WritePropertyName(PropName_installed);
            // The array is written by its own handler, which also writes null for a null array.
            AppSlotArraySerializeHandler(writer, value.Installed);
            writer.WriteString(PropName_securityFloor, value.SecurityFloor);
            writer.WritePropertyName(PropName_flipBackUsed);
            // The string array is written by its own handler, which also writes null for a null
            // array.
            StringArraySerializeHandler(writer, value.FlipBackUsed);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Each entry's Position must match the order of the record's constructor arguments,
        /// because the creator indexes the argument array by that position; reordering entries
        /// without reordering the constructor would pass values into the wrong parameters.
        /// </summary>
        private static JsonParameterInfoValues[] AppSlotsCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Constructor parameters are matched to JSON members by this name, so it must
                // match the property name used when writing.
                Name = "Current",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Previous",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Installed",
                ParameterType = typeof(AppSlot[]),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "SecurityFloor",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "FlipBackUsed",
                ParameterType = typeof(string[]),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        /// <summary>
        /// The source-generated <see cref="JsonTypeInfo{T}"/> for type <see cref="AppStartReport"/>.
        /// </summary>
        public JsonTypeInfo<AppStartReport> AppStartReport => _AppStartReport ??= (JsonTypeInfo<AppStartReport>)Options.GetTypeInfo(typeof(AppStartReport));

        /// <summary>
        /// If the options carry a converter registered for this type, that converter's metadata is
        /// used as is and none of the generated object metadata below is built.
        /// </summary>
        private JsonTypeInfo<AppStartReport> Create_AppStartReport(JsonSerializerOptions options)
        {
            // Only when no runtime converter applies is the constructor-based metadata created
            // here.
            if (!TryGetTypeInfoForRuntimeCustomConverter<AppStartReport>(options, out JsonTypeInfo<AppStartReport> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<AppStartReport>
                {
                     ObjectCreator = null,
                     ObjectWithParameterizedConstructorCreator = static args => new AppStartReport((string)args[0], (int)args[1], (int)args[2], (int)args[3]),
                    PropertyMetadataInitializer = _ => AppStartReportPropInit(options),
                    ConstructorParameterMetadataInitializer = AppStartReportCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(AppStartReport).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(string), typeof(int), typeof(int), typeof(int) }, null),
                    SerializeHandler = AppStartReportSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<AppStartReport>(options, objectInfo);
                // Number handling stays at the default, so the int members are read and written
                // only as JSON numbers and quoted numbers are not accepted.
                jsonTypeInfo.NumberHandling = default;
            }
            // The originating resolver is set on both paths, so the returned metadata is tied to
            // this context whether it came from a runtime converter or from the generated values.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// The four entries must stay in step with the constructor parameters and the serialize
        /// handler, which write the same members in the same order.
        /// </summary>
        private static JsonPropertyInfo[] AppStartReportPropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of members described below.
            var properties = new JsonPropertyInfo[4];
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AppStartReport),
                Converter = null,
                Getter = static obj => ((AppStartReport)obj).AppVersion,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "AppVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AppStartReport).GetProperty("AppVersion", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Property is manually specified so default condition checks will be omitted.
            properties[0].IsGetNullable = false;
            // AppVersion is declared non-nullable for both get and set; the three int members need
            // no such flags because a value type cannot be null.
            properties[0].IsSetNullable = false;
            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AppStartReport),
                Converter = null,
                Getter = static obj => ((AppStartReport)obj).Failures,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Failures",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AppStartReport).GetProperty("Failures", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            var info2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AppStartReport),
                Converter = null,
                Getter = static obj => ((AppStartReport)obj).Starts,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Starts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AppStartReport).GetProperty("Starts", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            var info3 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AppStartReport),
                Converter = null,
                Getter = static obj => ((AppStartReport)obj).WindowMinutes,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "WindowMinutes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AppStartReport).GetProperty("WindowMinutes", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            return properties;
        }

        private void AppStartReportSerializeHandler(Utf8JsonWriter writer, AppStartReport value)
        {
            // A null report is written as a JSON null literal; no members are emitted and no
            // getter is called on the missing instance.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Members are written in the order AppVersion, Failures, Starts, WindowMinutes, each
            // count as a plain JSON number.
            writer.WriteStartObject();
            writer.WriteString(PropName_appVersion, value.AppVersion);
            writer.WriteNumber(PropName_failures, value.Failures);
            writer.WriteNumber(PropName_starts, value.Starts);
            writer.WriteNumber(PropName_windowMinutes, value.WindowMinutes);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Positions 0 to 3 map to args[0] through args[3] in the parameterized creator, so this
        /// order must stay in step with the constructor signature (string, int, int, int).
        /// </summary>
        private static JsonParameterInfoValues[] AppStartReportCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Constructor parameters are matched to JSON members by this name, so it must
                // match the property name used when writing.
                Name = "AppVersion",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Failures",
                ParameterType = typeof(int),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Starts",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "WindowMinutes",
                ParameterType = typeof(int),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        /// <summary>
        /// The source-generated <see cref="JsonTypeInfo{T}"/> for type <see cref="BootPass"/>.
        /// </summary>
        public JsonTypeInfo<BootPass> BootPass => _BootPass ??= (JsonTypeInfo<BootPass>)Options.GetTypeInfo(typeof(BootPass));

        /// <summary>
        /// If the options carry a converter registered for this type, that converter's metadata is
        /// used and the constructor-based metadata below is skipped.
        /// </summary>
        private JsonTypeInfo<BootPass> Create_BootPass(JsonSerializerOptions options)
        {
            // Only when no runtime converter applies is the constructor-based metadata created
            // here.
            if (!TryGetTypeInfoForRuntimeCustomConverter<BootPass>(options, out JsonTypeInfo<BootPass> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<BootPass>
                {
                     ObjectCreator = null,
                     ObjectWithParameterizedConstructorCreator = static args => new BootPass((global::System.Guid)args[0], (string)args[1]),
                    PropertyMetadataInitializer = _ => BootPassPropInit(options),
                    ConstructorParameterMetadataInitializer = BootPassCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(BootPass).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(global::System.Guid), typeof(string) }, null),
                    SerializeHandler = BootPassSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<BootPass>(options, objectInfo);
                // Number handling stays at the default for this record.
                jsonTypeInfo.NumberHandling = default;
            }
            // The originating resolver is set on both paths, whether the metadata came from a
            // runtime converter or from the generated values.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// The two entries must stay in step with the constructor parameters and the serialize
        /// handler.
        /// </summary>
        private static JsonPropertyInfo[] BootPassPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[2];
            var info0 = new JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BootPass),
                Converter = null,
                Getter = static obj => ((BootPass)obj).BootId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "BootId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(BootPass).GetProperty("BootId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null)
            };
            // BootId is a Guid value type, so it needs no nullability flags.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BootPass),
                Converter = null,
                Getter = static obj => ((BootPass)obj).Result,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Result",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(BootPass).GetProperty("Result", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Property is manually specified so default condition checks will be omitted.
            properties[1].IsGetNullable = false;
            // Result is declared non-nullable for both get and set.
            properties[1].IsSetNullable = false;
            return properties;
        }

        private void BootPassSerializeHandler(Utf8JsonWriter writer, BootPass value)
        {
            // A null boot result is written as a JSON null literal, so nothing is read from the
            // missing instance.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The Guid is written as a JSON string in the writer's standard Guid format.
            writer.WriteString(PropName_bootId, value.BootId);
            writer.WriteString(PropName_result, value.Result);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Position 0 feeds args[0] as a Guid and position 1 feeds args[1] as a string; swapping
        /// them would make the casts in the creator throw at read time.
        /// </summary>
        private static JsonParameterInfoValues[] BootPassCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Constructor parameters are matched to JSON members by this name, so it must
                // match the property name used when writing.
                Name = "BootId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Result",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        /// <summary>
        /// The source-generated <see cref="JsonTypeInfo{T}"/> for type <see cref="CommandLedger"/>.
        /// </summary>
        public JsonTypeInfo<CommandLedger> CommandLedger => _CommandLedger ??= (JsonTypeInfo<CommandLedger>)Options.GetTypeInfo(typeof(CommandLedger));
    }
}
