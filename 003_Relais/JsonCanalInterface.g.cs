using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace ElneRel.Relais
{
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(global::CanalInterface.Ligne))]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    internal class JsonCanalInterface : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<bool> _Boolean;
        private JsonTypeInfo<double> _Double;
        private JsonTypeInfo<global::CanalInterface.Ligne> _Ligne;
        private JsonTypeInfo<global::CanalInterface.TechnicienLigne> _TechnicienLigne;
        private JsonTypeInfo<global::CanalInterface.TransfertLigne> _TransfertLigne;
        private JsonTypeInfo<List<global::CanalInterface.TechnicienLigne>> _ListTechnicienLigne;
        private JsonTypeInfo<int> _Int32;
        private JsonTypeInfo<long> _Int64;
        private JsonTypeInfo<string> _String;

        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags =
            global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public |
            global::System.Reflection.BindingFlags.NonPublic;

        public JsonTypeInfo<bool> Boolean => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));

        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options,
                    JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<double> Double => _Double ??= (JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double));

        private JsonTypeInfo<double> Create_Double(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out JsonTypeInfo<double> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<double>(options,
                    JsonMetadataServices.DoubleConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::CanalInterface.Ligne> Ligne =>
            _Ligne ??= (JsonTypeInfo<global::CanalInterface.Ligne>)Options.GetTypeInfo(typeof(global::CanalInterface.Ligne));

        private JsonTypeInfo<global::CanalInterface.Ligne> Create_Ligne(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CanalInterface.Ligne>(options,
                out JsonTypeInfo<global::CanalInterface.Ligne> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::CanalInterface.Ligne>
                {
                    ObjectCreator = static () => new global::CanalInterface.Ligne(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LignePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CanalInterface.Ligne).GetConstructor(InstanceMemberBindingFlags, binder: null,
                        global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = LigneSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::CanalInterface.Ligne>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] LignePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[18];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.Ligne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.Ligne)obj).T,
                Setter = static (obj, value) => ((global::CanalInterface.Ligne)obj).T = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "T",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.Ligne).GetProperty(
                        "T", InstanceMemberBindingFlags, binder: null, returnType: typeof(string),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.Ligne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.Ligne)obj).V,
                Setter = static (obj, value) => ((global::CanalInterface.Ligne)obj).V = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "V",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.Ligne).GetProperty(
                        "V", InstanceMemberBindingFlags, binder: null, returnType: typeof(int),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<int>(options, info1);

            var info2 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.Ligne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.Ligne)obj).Id,
                Setter = static (obj, value) => ((global::CanalInterface.Ligne)obj).Id = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.Ligne).GetProperty(
                        "Id", InstanceMemberBindingFlags, binder: null, returnType: typeof(long),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<long>(options, info2);

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.Ligne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.Ligne)obj).Cle,
                Setter = static (obj, value) => ((global::CanalInterface.Ligne)obj).Cle = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Cle",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.Ligne).GetProperty(
                        "Cle", InstanceMemberBindingFlags, binder: null, returnType: typeof(string),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.Ligne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.Ligne)obj).Nom,
                Setter = static (obj, value) => ((global::CanalInterface.Ligne)obj).Nom = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Nom",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.Ligne).GetProperty(
                        "Nom", InstanceMemberBindingFlags, binder: null, returnType: typeof(string),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

            var info5 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.Ligne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.Ligne)obj).Texte,
                Setter = static (obj, value) => ((global::CanalInterface.Ligne)obj).Texte = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Texte",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.Ligne).GetProperty(
                        "Texte", InstanceMemberBindingFlags, binder: null, returnType: typeof(string),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<string>(options, info5);

            var info6 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.Ligne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.Ligne)obj).Ms,
                Setter = static (obj, value) => ((global::CanalInterface.Ligne)obj).Ms = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ms",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.Ligne).GetProperty(
                        "Ms", InstanceMemberBindingFlags, binder: null, returnType: typeof(long),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<long>(options, info6);

            var info7 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.Ligne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.Ligne)obj).Choix,
                Setter = static (obj, value) => ((global::CanalInterface.Ligne)obj).Choix = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Choix",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.Ligne).GetProperty(
                        "Choix", InstanceMemberBindingFlags, binder: null, returnType: typeof(string),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<string>(options, info7);

            var info8 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.Ligne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.Ligne)obj).Minutes,
                Setter = static (obj, value) => ((global::CanalInterface.Ligne)obj).Minutes = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Minutes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.Ligne).GetProperty(
                        "Minutes", InstanceMemberBindingFlags, binder: null, returnType: typeof(int),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<int>(options, info8);

            var info9 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.Ligne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.Ligne)obj).Oui,
                Setter = static (obj, value) => ((global::CanalInterface.Ligne)obj).Oui = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Oui",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.Ligne).GetProperty(
                        "Oui", InstanceMemberBindingFlags, binder: null, returnType: typeof(bool),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info9);

            var info10 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.Ligne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.Ligne)obj).Avatar,
                Setter = static (obj, value) => ((global::CanalInterface.Ligne)obj).Avatar = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Avatar",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.Ligne).GetProperty(
                        "Avatar", InstanceMemberBindingFlags, binder: null, returnType: typeof(string),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo<string>(options, info10);

            var info11 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.Ligne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.Ligne)obj).Png,
                Setter = static (obj, value) => ((global::CanalInterface.Ligne)obj).Png = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Png",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.Ligne).GetProperty(
                        "Png", InstanceMemberBindingFlags, binder: null, returnType: typeof(string),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[11] = JsonMetadataServices.CreatePropertyInfo<string>(options, info11);

            var info12 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.Ligne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.Ligne)obj).Action,
                Setter = static (obj, value) => ((global::CanalInterface.Ligne)obj).Action = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Action",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.Ligne).GetProperty(
                        "Action", InstanceMemberBindingFlags, binder: null, returnType: typeof(string),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[12] = JsonMetadataServices.CreatePropertyInfo<string>(options, info12);

            var info13 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.Ligne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.Ligne)obj).Ecran,
                Setter = static (obj, value) => ((global::CanalInterface.Ligne)obj).Ecran = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ecran",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.Ligne).GetProperty(
                        "Ecran", InstanceMemberBindingFlags, binder: null, returnType: typeof(int),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[13] = JsonMetadataServices.CreatePropertyInfo<int>(options, info13);

            var info14 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.Ligne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.Ligne)obj).X,
                Setter = static (obj, value) => ((global::CanalInterface.Ligne)obj).X = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "X",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.Ligne).GetProperty(
                        "X", InstanceMemberBindingFlags, binder: null, returnType: typeof(double),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[14] = JsonMetadataServices.CreatePropertyInfo<double>(options, info14);

            var info15 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.Ligne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.Ligne)obj).Y,
                Setter = static (obj, value) => ((global::CanalInterface.Ligne)obj).Y = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Y",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.Ligne).GetProperty(
                        "Y", InstanceMemberBindingFlags, binder: null, returnType: typeof(double),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[15] = JsonMetadataServices.CreatePropertyInfo<double>(options, info15);

            var info16 = new JsonPropertyInfoValues<List<global::CanalInterface.TechnicienLigne>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.Ligne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.Ligne)obj).Techniciens,
                Setter = static (obj, value) => ((global::CanalInterface.Ligne)obj).Techniciens = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Techniciens",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.Ligne).GetProperty(
                        "Techniciens", InstanceMemberBindingFlags, binder: null,
                        returnType: typeof(List<global::CanalInterface.TechnicienLigne>),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[16] = JsonMetadataServices.CreatePropertyInfo<List<global::CanalInterface.TechnicienLigne>>(options, info16);

            var info17 = new JsonPropertyInfoValues<global::CanalInterface.TransfertLigne>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.Ligne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.Ligne)obj).Transfert,
                Setter = static (obj, value) => ((global::CanalInterface.Ligne)obj).Transfert = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Transfert",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.Ligne).GetProperty(
                        "Transfert", InstanceMemberBindingFlags, binder: null,
                        returnType: typeof(global::CanalInterface.TransfertLigne),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[17] = JsonMetadataServices.CreatePropertyInfo<global::CanalInterface.TransfertLigne>(options, info17);

            return properties;
        }

        private static readonly JsonEncodedText PropName_t = JsonEncodedText.Encode("t");
        private static readonly JsonEncodedText PropName_v = JsonEncodedText.Encode("v");
        private static readonly JsonEncodedText PropName_id = JsonEncodedText.Encode("id");
        private static readonly JsonEncodedText PropName_cle = JsonEncodedText.Encode("cle");
        private static readonly JsonEncodedText PropName_nom = JsonEncodedText.Encode("nom");
        private static readonly JsonEncodedText PropName_texte = JsonEncodedText.Encode("texte");
        private static readonly JsonEncodedText PropName_ms = JsonEncodedText.Encode("ms");
        private static readonly JsonEncodedText PropName_choix = JsonEncodedText.Encode("choix");
        private static readonly JsonEncodedText PropName_minutes = JsonEncodedText.Encode("minutes");
        private static readonly JsonEncodedText PropName_oui = JsonEncodedText.Encode("oui");
        private static readonly JsonEncodedText PropName_avatar = JsonEncodedText.Encode("avatar");
        private static readonly JsonEncodedText PropName_png = JsonEncodedText.Encode("png");
        private static readonly JsonEncodedText PropName_action = JsonEncodedText.Encode("action");
        private static readonly JsonEncodedText PropName_ecran = JsonEncodedText.Encode("ecran");
        private static readonly JsonEncodedText PropName_x = JsonEncodedText.Encode("x");
        private static readonly JsonEncodedText PropName_y = JsonEncodedText.Encode("y");
        private static readonly JsonEncodedText PropName_techniciens = JsonEncodedText.Encode("techniciens");
        private static readonly JsonEncodedText PropName_transfert = JsonEncodedText.Encode("transfert");

        private void LigneSerializeHandler(Utf8JsonWriter writer, global::CanalInterface.Ligne value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string t = value.T;
            if (t != null)
            {
                writer.WriteString(PropName_t, t);
            }

            int v = value.V;
            if (EqualityComparer<int>.Default.Equals(default, v) == false)
            {
                writer.WriteNumber(PropName_v, v);
            }

            long id = value.Id;
            if (EqualityComparer<long>.Default.Equals(default, id) == false)
            {
                writer.WriteNumber(PropName_id, id);
            }

            string cle = value.Cle;
            if (cle != null)
            {
                writer.WriteString(PropName_cle, cle);
            }

            string nom = value.Nom;
            if (nom != null)
            {
                writer.WriteString(PropName_nom, nom);
            }

            string texte = value.Texte;
            if (texte != null)
            {
                writer.WriteString(PropName_texte, texte);
            }

            long ms = value.Ms;
            if (EqualityComparer<long>.Default.Equals(default, ms) == false)
            {
                writer.WriteNumber(PropName_ms, ms);
            }

            string choix = value.Choix;
            if (choix != null)
            {
                writer.WriteString(PropName_choix, choix);
            }

            int minutes = value.Minutes;
            if (EqualityComparer<int>.Default.Equals(default, minutes) == false)
            {
                writer.WriteNumber(PropName_minutes, minutes);
            }

            bool oui = value.Oui;
            if (EqualityComparer<bool>.Default.Equals(false, oui) == false)
            {
                writer.WriteBoolean(PropName_oui, oui);
            }

            string avatar = value.Avatar;
            if (avatar != null)
            {
                writer.WriteString(PropName_avatar, avatar);
            }

            string png = value.Png;
            if (png != null)
            {
                writer.WriteString(PropName_png, png);
            }

            string action = value.Action;
            if (action != null)
            {
                writer.WriteString(PropName_action, action);
            }

            int ecran = value.Ecran;
            if (EqualityComparer<int>.Default.Equals(default, ecran) == false)
            {
                writer.WriteNumber(PropName_ecran, ecran);
            }

            double x = value.X;
            if (EqualityComparer<double>.Default.Equals(default, x) == false)
            {
                writer.WriteNumber(PropName_x, x);
            }

            double y = value.Y;
            if (EqualityComparer<double>.Default.Equals(default, y) == false)
            {
                writer.WriteNumber(PropName_y, y);
            }

            List<global::CanalInterface.TechnicienLigne> techniciens = value.Techniciens;
            if (techniciens != null)
            {
                writer.WritePropertyName(PropName_techniciens);
                ListTechnicienLigneSerializeHandler(writer, techniciens);
            }

            global::CanalInterface.TransfertLigne transfert = value.Transfert;
            if (transfert != null)
            {
                writer.WritePropertyName(PropName_transfert);
                TransfertLigneSerializeHandler(writer, transfert);
            }

            writer.WriteEndObject();
        }

        public JsonTypeInfo<global::CanalInterface.TechnicienLigne> TechnicienLigne =>
            _TechnicienLigne ??= (JsonTypeInfo<global::CanalInterface.TechnicienLigne>)Options.GetTypeInfo(typeof(global::CanalInterface.TechnicienLigne));

        private JsonTypeInfo<global::CanalInterface.TechnicienLigne> Create_TechnicienLigne(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CanalInterface.TechnicienLigne>(options,
                out JsonTypeInfo<global::CanalInterface.TechnicienLigne> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::CanalInterface.TechnicienLigne>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CanalInterface.TechnicienLigne(
                        (string)args[0], (string)args[1], (string)args[2], (long)args[3],
                        (bool)args[4], (bool)args[5], (string)args[6]),
                    PropertyMetadataInitializer = _ => TechnicienLignePropInit(options),
                    ConstructorParameterMetadataInitializer = TechnicienLigneCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CanalInterface.TechnicienLigne).GetConstructor(InstanceMemberBindingFlags, binder: null,
                        new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(long), typeof(bool), typeof(bool), typeof(string) }, modifiers: null),
                    SerializeHandler = TechnicienLigneSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::CanalInterface.TechnicienLigne>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] TechnicienLignePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[7];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.TechnicienLigne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.TechnicienLigne)obj).Cle,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Cle",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.TechnicienLigne).GetProperty(
                        "Cle", InstanceMemberBindingFlags, binder: null, returnType: typeof(string),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.TechnicienLigne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.TechnicienLigne)obj).Nom,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Nom",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.TechnicienLigne).GetProperty(
                        "Nom", InstanceMemberBindingFlags, binder: null, returnType: typeof(string),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.TechnicienLigne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.TechnicienLigne)obj).Entreprise,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Entreprise",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.TechnicienLigne).GetProperty(
                        "Entreprise", InstanceMemberBindingFlags, binder: null, returnType: typeof(string),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            var info3 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.TechnicienLigne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.TechnicienLigne)obj).Depuis,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Depuis",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.TechnicienLigne).GetProperty(
                        "Depuis", InstanceMemberBindingFlags, binder: null, returnType: typeof(long),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<long>(options, info3);

            var info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.TechnicienLigne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.TechnicienLigne)obj).Voir,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Voir",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.TechnicienLigne).GetProperty(
                        "Voir", InstanceMemberBindingFlags, binder: null, returnType: typeof(bool),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            var info5 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.TechnicienLigne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.TechnicienLigne)obj).ParCode,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ParCode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.TechnicienLigne).GetProperty(
                        "ParCode", InstanceMemberBindingFlags, binder: null, returnType: typeof(bool),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);

            var info6 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.TechnicienLigne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.TechnicienLigne)obj).Avatar,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Avatar",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.TechnicienLigne).GetProperty(
                        "Avatar", InstanceMemberBindingFlags, binder: null, returnType: typeof(string),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<string>(options, info6);

            return properties;
        }

        private static readonly JsonEncodedText PropName_entreprise = JsonEncodedText.Encode("entreprise");
        private static readonly JsonEncodedText PropName_depuis = JsonEncodedText.Encode("depuis");
        private static readonly JsonEncodedText PropName_voir = JsonEncodedText.Encode("voir");
        private static readonly JsonEncodedText PropName_parCode = JsonEncodedText.Encode("parCode");

        private void TechnicienLigneSerializeHandler(Utf8JsonWriter writer, global::CanalInterface.TechnicienLigne value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string cle = value.Cle;
            if (cle != null)
            {
                writer.WriteString(PropName_cle, cle);
            }

            string nom = value.Nom;
            if (nom != null)
            {
                writer.WriteString(PropName_nom, nom);
            }

            string entreprise = value.Entreprise;
            if (entreprise != null)
            {
                writer.WriteString(PropName_entreprise, entreprise);
            }

            long depuis = value.Depuis;
            if (EqualityComparer<long>.Default.Equals(default, depuis) == false)
            {
                writer.WriteNumber(PropName_depuis, depuis);
            }

            bool voir = value.Voir;
            if (EqualityComparer<bool>.Default.Equals(false, voir) == false)
            {
                writer.WriteBoolean(PropName_voir, voir);
            }

            bool parCode = value.ParCode;
            if (EqualityComparer<bool>.Default.Equals(false, parCode) == false)
            {
                writer.WriteBoolean(PropName_parCode, parCode);
            }

            string avatar = value.Avatar;
            if (avatar != null)
            {
                writer.WriteString(PropName_avatar, avatar);
            }

            writer.WriteEndObject();
        }
        private static JsonParameterInfoValues[] TechnicienLigneCtorParamInit() => new[]
        {
            new JsonParameterInfoValues
            {
                Name = "Cle",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Nom",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Entreprise",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Depuis",
                ParameterType = typeof(long),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Voir",
                ParameterType = typeof(bool),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "ParCode",
                ParameterType = typeof(bool),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Avatar",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            }
        };

        public JsonTypeInfo<global::CanalInterface.TransfertLigne> TransfertLigne =>
            _TransfertLigne ??= (JsonTypeInfo<global::CanalInterface.TransfertLigne>)Options.GetTypeInfo(typeof(global::CanalInterface.TransfertLigne));

        private JsonTypeInfo<global::CanalInterface.TransfertLigne> Create_TransfertLigne(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CanalInterface.TransfertLigne>(options,
                out JsonTypeInfo<global::CanalInterface.TransfertLigne> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::CanalInterface.TransfertLigne>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CanalInterface.TransfertLigne(
                        (long)args[0], (bool)args[1], (string)args[2], (string)args[3],
                        (long)args[4], (long)args[5], (long)args[6], (bool)args[7], (string)args[8]),
                    PropertyMetadataInitializer = _ => TransfertLignePropInit(options),
                    ConstructorParameterMetadataInitializer = TransfertLigneCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CanalInterface.TransfertLigne).GetConstructor(InstanceMemberBindingFlags, binder: null,
                        new global::System.Type[] { typeof(long), typeof(bool), typeof(string), typeof(string), typeof(long), typeof(long), typeof(long), typeof(bool), typeof(string) }, modifiers: null),
                    SerializeHandler = TransfertLigneSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::CanalInterface.TransfertLigne>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] TransfertLignePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[9];

            var info0 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.TransfertLigne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.TransfertLigne)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.TransfertLigne).GetProperty(
                        "Id", InstanceMemberBindingFlags, binder: null, returnType: typeof(long),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<long>(options, info0);

            var info1 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.TransfertLigne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.TransfertLigne)obj).VersCePc,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VersCePc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.TransfertLigne).GetProperty(
                        "VersCePc", InstanceMemberBindingFlags, binder: null, returnType: typeof(bool),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.TransfertLigne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.TransfertLigne)obj).Chemin,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Chemin",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.TransfertLigne).GetProperty(
                        "Chemin", InstanceMemberBindingFlags, binder: null, returnType: typeof(string),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.TransfertLigne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.TransfertLigne)obj).Qui,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Qui",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.TransfertLigne).GetProperty(
                        "Qui", InstanceMemberBindingFlags, binder: null, returnType: typeof(string),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            var info4 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.TransfertLigne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.TransfertLigne)obj).Total,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Total",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.TransfertLigne).GetProperty(
                        "Total", InstanceMemberBindingFlags, binder: null, returnType: typeof(long),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<long>(options, info4);

            var info5 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.TransfertLigne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.TransfertLigne)obj).Faits,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Faits",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.TransfertLigne).GetProperty(
                        "Faits", InstanceMemberBindingFlags, binder: null, returnType: typeof(long),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<long>(options, info5);

            var info6 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.TransfertLigne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.TransfertLigne)obj).Duree,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Duree",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.TransfertLigne).GetProperty(
                        "Duree", InstanceMemberBindingFlags, binder: null, returnType: typeof(long),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<long>(options, info6);

            var info7 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.TransfertLigne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.TransfertLigne)obj).Fini,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Fini",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.TransfertLigne).GetProperty(
                        "Fini", InstanceMemberBindingFlags, binder: null, returnType: typeof(bool),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info7);

            var info8 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CanalInterface.TransfertLigne),
                Converter = null,
                Getter = static obj => ((global::CanalInterface.TransfertLigne)obj).Erreur,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Erreur",
                JsonPropertyName = null,
                AttributeProviderFactory = static () =>
                    typeof(global::CanalInterface.TransfertLigne).GetProperty(
                        "Erreur", InstanceMemberBindingFlags, binder: null, returnType: typeof(string),
                        types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<string>(options, info8);

            return properties;
        }

        private static readonly JsonEncodedText PropName_versCePc = JsonEncodedText.Encode("versCePc");
        private static readonly JsonEncodedText PropName_chemin = JsonEncodedText.Encode("chemin");
        private static readonly JsonEncodedText PropName_qui = JsonEncodedText.Encode("qui");
        private static readonly JsonEncodedText PropName_total = JsonEncodedText.Encode("total");
        private static readonly JsonEncodedText PropName_faits = JsonEncodedText.Encode("faits");
        private static readonly JsonEncodedText PropName_duree = JsonEncodedText.Encode("duree");
        private static readonly JsonEncodedText PropName_fini = JsonEncodedText.Encode("fini");
        private static readonly JsonEncodedText PropName_erreur = JsonEncodedText.Encode("erreur");

        private void TransfertLigneSerializeHandler(Utf8JsonWriter writer, global::CanalInterface.TransfertLigne value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            long id = value.Id;
            if (EqualityComparer<long>.Default.Equals(default, id) == false)
            {
                writer.WriteNumber(PropName_id, id);
            }

            bool versCePc = value.VersCePc;
            if (EqualityComparer<bool>.Default.Equals(false, versCePc) == false)
            {
                writer.WriteBoolean(PropName_versCePc, versCePc);
            }

            string chemin = value.Chemin;
            if (chemin != null)
            {
                writer.WriteString(PropName_chemin, chemin);
            }

            string qui = value.Qui;
            if (qui != null)
            {
                writer.WriteString(PropName_qui, qui);
            }

            long total = value.Total;
            if (EqualityComparer<long>.Default.Equals(default, total) == false)
            {
                writer.WriteNumber(PropName_total, total);
            }

            long faits = value.Faits;
            if (EqualityComparer<long>.Default.Equals(default, faits) == false)
            {
                writer.WriteNumber(PropName_faits, faits);
            }

            long duree = value.Duree;
            if (EqualityComparer<long>.Default.Equals(default, duree) == false)
            {
                writer.WriteNumber(PropName_duree, duree);
            }

            bool fini = value.Fini;
            if (EqualityComparer<bool>.Default.Equals(false, fini) == false)
            {
                writer.WriteBoolean(PropName_fini, fini);
            }

            string erreur = value.Erreur;
            if (erreur != null)
            {
                writer.WriteString(PropName_erreur, erreur);
            }

            writer.WriteEndObject();
        }
        private static JsonParameterInfoValues[] TransfertLigneCtorParamInit() => new[]
        {
            new JsonParameterInfoValues
            {
                Name = "Id",
                ParameterType = typeof(long),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "VersCePc",
                ParameterType = typeof(bool),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Chemin",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Qui",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Total",
                ParameterType = typeof(long),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Faits",
                ParameterType = typeof(long),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Duree",
                ParameterType = typeof(long),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Fini",
                ParameterType = typeof(bool),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Erreur",
                ParameterType = typeof(string),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            }
        };

        public JsonTypeInfo<List<global::CanalInterface.TechnicienLigne>> ListTechnicienLigne =>
            _ListTechnicienLigne ??= (JsonTypeInfo<List<global::CanalInterface.TechnicienLigne>>)Options.GetTypeInfo(typeof(List<global::CanalInterface.TechnicienLigne>));

        private JsonTypeInfo<List<global::CanalInterface.TechnicienLigne>> Create_ListTechnicienLigne(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<global::CanalInterface.TechnicienLigne>>(options,
                out JsonTypeInfo<List<global::CanalInterface.TechnicienLigne>> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<List<global::CanalInterface.TechnicienLigne>>
                {
                    ObjectCreator = static () => new List<global::CanalInterface.TechnicienLigne>(),
                    SerializeHandler = ListTechnicienLigneSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<global::CanalInterface.TechnicienLigne>, global::CanalInterface.TechnicienLigne>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListTechnicienLigneSerializeHandler(Utf8JsonWriter writer, List<global::CanalInterface.TechnicienLigne> value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Count; i++)
            {
                TechnicienLigneSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        public JsonTypeInfo<int> Int32 => _Int32 ??= (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));

        private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options,
                    JsonMetadataServices.Int32Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<long> Int64 => _Int64 ??= (JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long));

        private JsonTypeInfo<long> Create_Int64(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long>(options, out JsonTypeInfo<long> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<long>(options,
                    JsonMetadataServices.Int64Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<string> String => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));

        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options,
                    JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static readonly JsonSerializerOptions s_defaultOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        public static JsonCanalInterface Default { get; } = new JsonCanalInterface(new JsonSerializerOptions(s_defaultOptions));

        protected override JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;
        public JsonCanalInterface() : base(null)
        {
        }

        public JsonCanalInterface(JsonSerializerOptions options) : base(options)
        {
        }

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            JsonConverter converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }

        private static JsonConverter GetRuntimeConverterForType(global::System.Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter != null && converter.CanConvert(type))
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        private static JsonConverter ExpandConverter(global::System.Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                if (converter is null || converter is JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }

        public override JsonTypeInfo GetTypeInfo(Type type)
        {
            Options.TryGetTypeInfo(type, out JsonTypeInfo typeInfo);
            return typeInfo;
        }

        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }

            if (type == typeof(double))
            {
                return Create_Double(options);
            }

            if (type == typeof(global::CanalInterface.Ligne))
            {
                return Create_Ligne(options);
            }

            if (type == typeof(global::CanalInterface.TechnicienLigne))
            {
                return Create_TechnicienLigne(options);
            }

            if (type == typeof(global::CanalInterface.TransfertLigne))
            {
                return Create_TransfertLigne(options);
            }

            if (type == typeof(List<global::CanalInterface.TechnicienLigne>))
            {
                return Create_ListTechnicienLigne(options);
            }

            if (type == typeof(int))
            {
                return Create_Int32(options);
            }

            if (type == typeof(long))
            {
                return Create_Int64(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            return null;
        }
    }
}
