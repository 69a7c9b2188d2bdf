using System;
using Newtonsoft.Json;

namespace ValvaTec.SessionTracking.Api
{
    public sealed class ApiContent : IEquatable<ApiContent> {
        public int? Id { get; }
        public string Uuid { get; }
        public string Name { get; }
        public ApiContentType Type { get; }
        public ApiIdentifiable Preset { get; }
        public ApiIdentifiable License { get; }
        public ApiIdentifiable Price { get; }
        [JsonProperty("multiplayer")]
        public bool? SupportsMultiplayer { get; }

        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContent(int? id, string uuid, string name, ApiContentType type, ApiIdentifiable preset, ApiIdentifiable license, ApiIdentifiable price, bool? supportsMultiplayer) {
            Id = id;
            Uuid = uuid;
            Name = name;
            Type = type;
            Preset = preset;
            License = license;
            Price = price;
            SupportsMultiplayer = supportsMultiplayer;
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContent Update(int? id, string uuid, string name, ApiContentType type, ApiIdentifiable preset, ApiIdentifiable license, ApiIdentifiable price, bool? supportsMultiplayer) {
            return new ApiContent(id, uuid, name, type, preset, license, price, supportsMultiplayer);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContent WithId(int? value) {
            return Update(value, this.Uuid, this.Name, this.Type, this.Preset, this.License, this.Price, this.SupportsMultiplayer);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContent WithUuid(string value) {
            return Update(this.Id, value, this.Name, this.Type, this.Preset, this.License, this.Price, this.SupportsMultiplayer);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContent WithName(string value) {
            return Update(this.Id, this.Uuid, value, this.Type, this.Preset, this.License, this.Price, this.SupportsMultiplayer);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContent WithType(ApiContentType value) {
            return Update(this.Id, this.Uuid, this.Name, value, this.Preset, this.License, this.Price, this.SupportsMultiplayer);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContent WithPreset(ApiIdentifiable value) {
            return Update(this.Id, this.Uuid, this.Name, this.Type, value, this.License, this.Price, this.SupportsMultiplayer);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContent WithLicense(ApiIdentifiable value) {
            return Update(this.Id, this.Uuid, this.Name, this.Type, this.Preset, value, this.Price, this.SupportsMultiplayer);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContent WithPrice(ApiIdentifiable value) {
            return Update(this.Id, this.Uuid, this.Name, this.Type, this.Preset, this.License, value, this.SupportsMultiplayer);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContent WithSupportsMultiplayer(bool? value) {
            return Update(this.Id, this.Uuid, this.Name, this.Type, this.Preset, this.License, this.Price, value);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public override string ToString() {
            return new { Id, Uuid, Name, Type, Preset, License, Price, SupportsMultiplayer }.ToString();
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ApiContent.Builder ToBuilder() {
            var result = new ApiContent.Builder();
            result.Id = Id;
            result.Uuid = Uuid;
            result.Name = Name;
            result.Type = Type;
            result.Preset = Preset;
            result.License = License;
            result.Price = Price;
            result.SupportsMultiplayer = SupportsMultiplayer;
            return result;
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public void Deconstruct(out int? id, out string uuid, out string name, out ApiContentType type, out ApiIdentifiable preset, out ApiIdentifiable license, out ApiIdentifiable price, out bool? supportsMultiplayer) {
            id = Id;
            uuid = Uuid;
            name = Name;
            type = Type;
            preset = Preset;
            license = License;
            price = Price;
            supportsMultiplayer = SupportsMultiplayer;
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public override bool Equals(object obj) { return Equals(obj as ApiContent); }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public override int GetHashCode() {
            unchecked { // Overflow is fine, just wrap
                int hash = (int) 2085527896;
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<int?>.Default.GetHashCode(Id);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Uuid);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Name);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<ApiContentType>.Default.GetHashCode(Type);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<ApiIdentifiable>.Default.GetHashCode(Preset);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<ApiIdentifiable>.Default.GetHashCode(License);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<ApiIdentifiable>.Default.GetHashCode(Price);
                hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<bool?>.Default.GetHashCode(SupportsMultiplayer);
                return hash;
            }
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public bool Equals(ApiContent other) {
            return ((object)this == other)
                || other != null
                && Id == other.Id
                && Uuid == other.Uuid
                && Name == other.Name
                && System.Collections.Generic.EqualityComparer<ApiContentType>.Default.Equals(Type, other.Type)
                && System.Collections.Generic.EqualityComparer<ApiIdentifiable>.Default.Equals(Preset, other.Preset)
                && System.Collections.Generic.EqualityComparer<ApiIdentifiable>.Default.Equals(License, other.License)
                && System.Collections.Generic.EqualityComparer<ApiIdentifiable>.Default.Equals(Price, other.Price)
                && SupportsMultiplayer == other.SupportsMultiplayer;
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public static bool operator == (ApiContent left, ApiContent right) {
            return System.Collections.Generic.EqualityComparer<ApiContent>.Default.Equals(left, right);
        }
        [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public static bool operator != (ApiContent left, ApiContent right) {
            return !(left == right);
        }

        public class Builder
        {
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public int? Id { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public string Uuid { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public string Name { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public ApiContentType Type { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public ApiIdentifiable Preset { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public ApiIdentifiable License { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public ApiIdentifiable Price { get; set; }
            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public bool? SupportsMultiplayer { get; set; }

            [System.CodeDom.Compiler.GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
            public ApiContent ToImmutable() {
                return new ApiContent(this.Id, this.Uuid, this.Name, this.Type, this.Preset, this.License, this.Price, this.SupportsMultiplayer);
            }
        }
    }
}
