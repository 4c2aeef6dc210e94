/*
 * Defines the JSON shape of the app's settings file, read and written with System.Text.Json. Each
 * JsonPropertyName attribute fixes the key used in the file, whatever the C# property is called.
 * Property initializers give the defaults for a new instance and for any key missing from the
 * file. S3 and R2 provider settings are nested objects inside Settings.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriraRen.ViewModels.Storages
{
    public class Settings
    {
        [JsonPropertyName("hasLaunchedBefore")]
        public bool HasLaunchedBefore { get; set; }
        [JsonPropertyName("primaryHotkey")]
        public string PrimaryHotkey { get; set; } = OperatingSystem.IsMacOS() ? "Cmd + 5" : "Ctrl + 5";
        [JsonPropertyName("secondaryHotkey")]
        public string SecondaryHotkey { get; set; } = "Ctrl + 6";
        [JsonPropertyName("lineColor")]
        public string LineColor { get; set; } = "#FFCD0000";
        [JsonPropertyName("thickness")]
        public double Thickness { get; set; } = 4.0;
        /// <summary>
        /// Starting with an instance means callers can read S3.IsEnabled without a null check when
        /// the file has no "S3" key.
        /// </summary>
        [JsonPropertyName("S3")]
        public S3Config S3 { get; set; } = new S3Config();
        [JsonPropertyName("R2")]
        public R2Config R2 { get; set; } = new R2Config();
        [JsonPropertyName("snapAutoRemove")]
        public int SnapAutoRemove { get; set; } = 1;
    }

    public class S3Config
    {
        [JsonPropertyName("BucketName")]
        public string? Bucket { get; set; }
        [JsonPropertyName("Region")]
        public string? Region { get; set; }
        [JsonPropertyName("AccessKey")]
        public string? AccessKey { get; set; }
        [JsonPropertyName("EncryptedSecretKey")]
        public string? SecretKey { get; set; }
        [JsonPropertyName("IsEnabled")]
        public bool IsEnabled { get; set; } = false;
    }

    /// <summary>
    /// The fields it shares with S3Config use the same JSON keys. In the file, the two objects
    /// differ only by AccountId and PublicUrl in place of Region.
    /// </summary>
    public class R2Config
    {
        [JsonPropertyName("BucketName")]
        public string? Bucket { get; set; }
        [JsonPropertyName("AccountId")]
        public string? AccountId { get; set; }
        [JsonPropertyName("AccessKey")]
        public string? AccessKey { get; set; }
        [JsonPropertyName("EncryptedSecretKey")]
        public string? SecretKey { get; set; }
        [JsonPropertyName("PublicUrl")]
        public string? PublicUrl { get; set; }
        [JsonPropertyName("IsEnabled")]
        public bool IsEnabled { get; set; } = false;
    }

    /// <summary>
    /// Without JsonPropertyName attributes, its JSON keys follow the property names. Its strings
    /// default to empty rather than null, unlike S3Config.
    /// </summary>
    public class AmazonS3Settings
    {
        public string BucketName { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
        public string AccessKey { get; set; } = string.Empty;
        public string SecretKey { get; set; } = string.Empty;
    }
}
