/*
 * Holds the Cloudflare R2 connection settings in bindable properties, keeps an S3-compatible
 * client in step with them, and uploads and downloads objects through it. Setting the account ID,
 * access key, secret key or public URL rebuilds the shared client, so loading settings from disk
 * or clearing them also replaces it. The test command lists one object to check the credentials,
 * and only after that succeeds does it write them to a JSON settings file, with the secret key
 * encrypted, and record the enabled flag through SettingsStorage. The two UploadToR2 overloads
 * reread that file and use a short-lived client of their own. UploadFileAsync and
 * DownloadFileAsync need the shared client to exist.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Amazon.S3;
using Amazon.S3.Model;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;
using Avalonia.Media.Imaging;
using System.IO.Pipes;

namespace PriraRen.ViewModels.Storages;

/// <summary>
/// Implements INotifyPropertyChanged by hand. Each setter compares the new value with the stored
/// field and acts only on a real change, so assigning the current value neither raises
/// PropertyChanged nor rebuilds the client.
/// </summary>
public class CloudflareR2Model : INotifyPropertyChanged
{
    /// <summary>
    /// Null whenever the account ID, access key or secret key is empty. UpdateS3Client disposes the
    /// old instance before it replaces it.
    /// </summary>
    private IAmazonS3 _s3Client;
    private string _bucketName = string.Empty;
    private string _accountId = string.Empty;
    private string _accessKey = string.Empty;
    private string _secretKey = string.Empty;
    private string _publicUrl = string.Empty;
    private string _testButtonText = "Test Connection";
    /// <summary>
    /// IsConnected and IsNotConnected are separate flags. Both are false at start and after
    /// DeleteConnection, so neither state shows until a test runs.
    /// </summary>
    private bool _isConnected;
    private bool _isNotConnected;
    /// <summary>
    /// These two start as false and true, and from then on the IsEnabled setter keeps them
    /// opposite.
    /// </summary>
    private bool _isEnabled;
    private bool _isNotEnabled = true;
    
    /// <summary>
    /// The settings file in the user's application-data folder. Saving the R2 entry keeps any other
    /// top-level keys already in the file.
    /// </summary>
    private static readonly string LocalSettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PriraRen",
        "settings.json"
    );

    public bool IsFreeStatus
    {
        get
        {

            // Returns true unless a current login view model exists and reports pro status, so a
            // null LoginViewModel.Current counts as free.
            return !(LoginViewModel.Current?.IsProStatus == true);
        }
    }
    
    /// <summary>
    /// Unlike the credential setters, this one does not rebuild the client, because the bucket is
    /// passed with each request.
    /// </summary>
    public string BucketName
    {
        get => _bucketName;
        set
        {
            if (_bucketName != value)
            {
                _bucketName = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The account ID is part of the default endpoint URL, so a change rebuilds the client.
    /// </summary>
    public string AccountId
    {
        get => _accountId;
        set
        {
            if (_accountId != value)
            {
                _accountId = value;
                OnPropertyChanged();
                UpdateS3Client();
            }
        }
    }

    public string AccessKey
    {
        get => _accessKey;
        set
        {
            if (_accessKey != value)
            {
                _accessKey = value;
                OnPropertyChanged();
                UpdateS3Client();
            }
        }
    }

    public string SecretKey
    {
        get => _secretKey;
        set
        {
            if (_secretKey != value)
            {
                _secretKey = value;
                OnPropertyChanged();
                UpdateS3Client();
            }
        }
    }

    /// <summary>
    /// Rebuilds the client even though the URL is not part of its configuration. The URL is only
    /// used as the prefix of the address that UploadToR2 returns.
    /// </summary>
    public string PublicUrl
    {
        get => _publicUrl;
        set
        {
            if (_publicUrl != value)
            {
                _publicUrl = value;
                OnPropertyChanged();
                UpdateS3Client();
            }
        }
    }

    public string TestButtonText
    {
        get => _testButtonText;
        set
        {
            if (_testButtonText != value)
            {
                _testButtonText = value;
                OnPropertyChanged();
            }
        }
    }
    public bool IsConnected
    {
        get => _isConnected;
        set
        {
            if (_isConnected != value)
            {
                _isConnected = value;
                OnPropertyChanged();
            }
        }
    }
    public bool IsNotConnected
    {
        get => _isNotConnected;
        set
        {
            if (_isNotConnected != value)
            {
                _isNotConnected = value;
                OnPropertyChanged();
            }
        }
    }
    
      public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled != value)
            {
                _isEnabled = value;
                OnPropertyChanged();
                // Keeps the inverse flag in step. Its own setter raises a notification only when
                // the value actually flips.
                IsNotEnabled = !value;
            }
        }
    }
    public bool IsNotEnabled
    {
        get => _isNotEnabled;
        set
        {
            if (_isNotEnabled != value)
            {
                _isNotEnabled = value;
                OnPropertyChanged();
            }
        }
    }
    
    public ICommand TestConnectionCommand { get; }
    public ICommand DeleteConnectionCommand { get; }


        public CloudflareR2Model()
        {
            _isNotConnected = false;
            _isConnected = false;
            _s3Client = null;
            // Ensure the directory exists
            Directory.CreateDirectory(Path.GetDirectoryName(LocalSettingsPath));

            TestConnectionCommand = new RelayCommand(async () => await TestS3Connection());
            DeleteConnectionCommand = new RelayCommand(async () => await DeleteConnection());
            // Going through the IsEnabled setter also sets IsNotEnabled from the stored flag.
            IsEnabled = new SettingsStorage().GetR2IsEnabled();

            // Load settings on startup
            LoadSettingsAsync();
        }

    /// <summary>
    /// Disposes any existing client, then builds a new one only when the account ID, access key and
    /// secret key are all non-empty. The endpoint comes from the PRIRAREN_R2_ENDPOINT environment
    /// variable when it is set, and otherwise from the account's r2.cloudflarestorage.com host.
    /// ForcePathStyle puts the bucket name in the URL path instead of the host name.
    /// </summary>
    private void UpdateS3Client()
    {
        _s3Client?.Dispose();
        if (!string.IsNullOrEmpty(_accountId) && !string.IsNullOrEmpty(_accessKey) && !string.IsNullOrEmpty(_secretKey))
        {
            var config = new AmazonS3Config
            {
                ServiceURL = Environment.GetEnvironmentVariable("PRIRAREN_R2_ENDPOINT") ?? $"https://{_accountId}.r2.cloudflarestorage.com",
                ForcePathStyle = true
            };
            _s3Client = new AmazonS3Client(_accessKey, _secretKey, config);
        }
        else
        {
            _s3Client = null;
        }
    }

    /// <summary>
    /// Bucket, account ID, access key and secret key must all be non-empty. If any is empty, the
    /// connection is marked failed without any network call and without changing the enabled flag.
    /// </summary>
    private async Task TestS3Connection()
    {
        TestButtonText = "Testing...";
        if (string.IsNullOrEmpty(BucketName) || 
            string.IsNullOrEmpty(AccountId) || 
            string.IsNullOrEmpty(AccessKey) || 
            string.IsNullOrEmpty(SecretKey))
        {
            TestButtonText = "Test Connection";
            IsConnected = false;
            IsNotConnected = true;
            return;
        }

        try
        {
            
        // Try to list objects to test the connection
        var request = new ListObjectsV2Request
        {
            BucketName = BucketName,
            MaxKeys = 1
        };
        // Listing at most one key is enough to show that the endpoint, credentials and bucket are
        // usable. Any failure goes to the catch below.
        await _s3Client.ListObjectsV2Async(request);
        // Settings are written only after the listing succeeds. If writing fails,
        // SaveSettingsAsync rethrows and the catch marks the connection failed and disabled.
        await SaveSettingsAsync();
        new SettingsStorage().SetR2IsEnabled(true);
        IsEnabled = true;
        TestButtonText = "Test Connection";
        IsConnected = true;
        IsNotConnected = false;
    }
    catch (Exception ex)
    {
        // Any error, including a failed save, stores the disabled flag and resets the button text
        // and connection flags.
        Console.WriteLine(ex);
        new SettingsStorage().SetR2IsEnabled(false);
        IsEnabled = false;
        IsConnected = false;
        IsNotConnected = true;
        TestButtonText = "Test Connection";
    }
    }

    /// <summary>
    /// Clearing the credential properties makes UpdateS3Client dispose the shared client and leave
    /// it null. IsNotConnected is set to false as well, so the UI returns to the untested state
    /// instead of showing a failure. The final save writes an R2 entry of empty strings, because
    /// Encrypt returns an empty secret unchanged.
    /// </summary>
    private async Task DeleteConnection()
    {
        BucketName = string.Empty;
        AccountId = string.Empty;
        AccessKey = string.Empty;
        SecretKey = string.Empty;
        PublicUrl = string.Empty;
        IsConnected = false;
        IsNotConnected = false;
        new SettingsStorage().SetR2IsEnabled(false);
        IsEnabled = false;
        await SaveSettingsAsync();
    }

    private async Task SaveSettingsAsync()
    {
        try
        {
            // Load existing settings if available
            Dictionary<string, object> settings = new Dictionary<string, object>();
            // Reading the file first keeps its other top-level entries. With System.Text.Json,
            // values typed as object come back as JsonElement and are serialized back unchanged.
            if (File.Exists(LocalSettingsPath))
            {
                var json = await File.ReadAllTextAsync(LocalSettingsPath);
                // A file holding the JSON literal null deserializes to null, so an empty
                // dictionary is used instead.
                settings = JsonSerializer.Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
            }

            // Update the R2 credentials
            settings["R2"] = new
            {
                BucketName,
                AccountId,
                AccessKey,
                EncryptedSecretKey = Encrypt(SecretKey),
                PublicUrl
            };

            // Save the updated settings
            var updatedJson = JsonSerializer.Serialize(settings);
            // The anonymous object's property names become the JSON keys that LoadSettingsAsync
            // looks up, so renaming one breaks loading. The secret is stored only under
            // EncryptedSecretKey.
            await File.WriteAllTextAsync(LocalSettingsPath, updatedJson);
        }
        catch (Exception ex)
        {
            // Logs and then rethrows, so TestS3Connection treats a failed save as a failed
            // connection.
            Console.WriteLine($"Error in SaveSettingsAsync: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Assigns each R2 property only when its key is present and holds a JSON string, so a missing
    /// or non-string value leaves the current value in place. Assignments run in the order bucket,
    /// account ID, access key, secret key, public URL, and each credential assignment rebuilds the
    /// client. Errors such as malformed JSON, a non-object R2 value or a secret that is not valid
    /// Base64 are swallowed, and properties assigned before the error stay set.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        
        try
        {
            // Load from the local settings file
            string settingsData = null;
            if (File.Exists(LocalSettingsPath))
            {
                settingsData = await File.ReadAllTextAsync(LocalSettingsPath);
            }

            


            // With no file nothing changes, so a first run keeps the empty defaults.
            if (settingsData != null)
            {
                var localSettings = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(settingsData);
                if (localSettings != null)
                {
                    if (localSettings.ContainsKey("R2"))
                    {
                        var r2Settings = localSettings["R2"];
                        if (r2Settings.TryGetProperty("BucketName", out var bucketName) && 
                            bucketName.ValueKind == JsonValueKind.String)
                        {
                            BucketName = bucketName.GetString() ?? string.Empty;
                        }
                        if (r2Settings.TryGetProperty("AccountId", out var accountId) && 
                            accountId.ValueKind == JsonValueKind.String)
                        {
                            AccountId = accountId.GetString() ?? string.Empty;
                        }
                        if (r2Settings.TryGetProperty("AccessKey", out var accessKey) && 
                            accessKey.ValueKind == JsonValueKind.String)
                        {
                            AccessKey = accessKey.GetString() ?? string.Empty;
                        }
                        if (r2Settings.TryGetProperty("EncryptedSecretKey", out var encryptedSecretKey) && 
                            encryptedSecretKey.ValueKind == JsonValueKind.String)
                        {
                            // The stored value is Base64 ciphertext produced by Encrypt. An empty
                            // string passes through Decrypt unchanged.
                            SecretKey = Decrypt(encryptedSecretKey.GetString() ?? string.Empty); 
                        }

                        if (r2Settings.TryGetProperty("PublicUrl", out var publicUrl) && 
                            publicUrl.ValueKind == JsonValueKind.String)
                        {
                            PublicUrl = publicUrl.GetString() ?? string.Empty;
                        }

                        
                        
                    }
                    
                    
                }
            }
        }
        catch
        {
            // Handle errors gracefully
        }
    }

    /// <summary>
    /// Uses the shared client, so the account ID, access key and secret key must have been set
    /// first. AutoCloseStream is true, so the caller's stream gets closed once the upload ends.
    /// </summary>
    public async Task UploadFileAsync(string key, Stream fileStream, string contentType = "application/octet-stream")
    {
        if (_s3Client == null)
            throw new InvalidOperationException("S3 client not initialized.");

        var request = new PutObjectRequest
        {
            BucketName = BucketName,
            Key = key,
            InputStream = fileStream,
            ContentType = contentType,
            AutoCloseStream = true
        };
        // Sends the body unsigned and without the SDK's default checksum. Both UploadToR2
        // overloads repeat these same three settings.
        request.DisablePayloadSigning = true;
        request.DisableDefaultChecksumValidation = true;
        request.ChecksumAlgorithm = null;

        try
        {
            await _s3Client.PutObjectAsync(request);
        }
        catch (AmazonS3Exception ex)
        {
            // S3 errors are logged and rethrown. Other exception types pass through without
            // logging.
            Console.WriteLine($"Error uploading file: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Rereads the settings file and builds its own client from the reloaded values instead of
    /// using the shared one; that client is disposed when the method returns. The result joins the
    /// public URL and the key with a slash: PublicUrl "media" and name "a.png" give "media/a.png".
    /// A PublicUrl ending in a slash produces a double slash.
    /// </summary>
    public async Task<string> UploadToR2(Avalonia.Media.Imaging.Bitmap bitmap, string name)
    {
        await LoadSettingsAsync(); // Ensure we have the latest settings
        var config = new AmazonS3Config
        {
            ServiceURL = Environment.GetEnvironmentVariable("PRIRAREN_R2_ENDPOINT") ?? $"https://{AccountId}.r2.cloudflarestorage.com",
            ForcePathStyle = true
        };

        using var client = new AmazonS3Client(AccessKey, SecretKey, config);
        using var memoryStream = new MemoryStream();
        bitmap.Save(memoryStream); // Save as PNG
        // Rewinds after the bitmap is written, so the upload starts from the first byte.
        memoryStream.Position = 0;

        var request = new PutObjectRequest
        {
            BucketName = BucketName,
            Key = name,
            InputStream = memoryStream,
            ContentType = "image/png",
            AutoCloseStream = true
        };
        request.DisablePayloadSigning = true;
        request.DisableDefaultChecksumValidation = true;
        request.ChecksumAlgorithm = null;

        try
        {
            await client.PutObjectAsync(request);
            return PublicUrl + "/" + name;
        }
        catch (AmazonS3Exception ex)
        {
            Console.WriteLine($"Error uploading file: {ex.Message}");
            throw;
        }
    }
    /// <summary>
    /// Same flow as the bitmap overload, but the upload reads the given bytes through a
    /// MemoryStream. The content type is image/png whatever the bytes contain.
    /// </summary>
    public async Task<string> UploadToR2(byte[] imageData, string name)
    {
        await LoadSettingsAsync(); // Ensure we have the latest settings
        var config = new AmazonS3Config
        {
            ServiceURL = Environment.GetEnvironmentVariable("PRIRAREN_R2_ENDPOINT") ?? $"https://{AccountId}.r2.cloudflarestorage.com",
            ForcePathStyle = true
        };

        using var client = new AmazonS3Client(AccessKey, SecretKey, config);
        using var memoryStream = new MemoryStream(imageData);

        var request = new PutObjectRequest
        {
            BucketName = BucketName,
            Key = name,
            InputStream = memoryStream,
            ContentType = "image/png",
            AutoCloseStream = true
        };
        request.DisablePayloadSigning = true;
        request.DisableDefaultChecksumValidation = true;
        request.ChecksumAlgorithm = null;

        try
        {
            await client.PutObjectAsync(request);
            return PublicUrl + "/" + name;
        }
        catch (AmazonS3Exception ex)
        {
            Console.WriteLine($"Error uploading file: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Needs the shared client. Nothing is caught here, so a missing key surfaces as the SDK's
    /// exception. The caller receives the response body stream and is responsible for disposing it.
    /// </summary>
    public async Task<Stream> DownloadFileAsync(string key)
    {
        if (_s3Client == null)
            throw new InvalidOperationException("S3 client not initialized.");

        var request = new GetObjectRequest
        {
            BucketName = BucketName,
            Key = key
        };

        var response = await _s3Client.GetObjectAsync(request);
        return response.ResponseStream;
    }

    // Basic encryption method
    internal static string Encrypt(string plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return plainText;

        // Use a fixed key and an all-zero IV
        const string key = "YourFixedKeyHere1234567890123456"; // 32 bytes
        
        // The key bytes must be 16, 24 or 32 long or the Key assignment throws. They must also
        // match the bytes used in Decrypt.
        byte[] keyBytes = Encoding.UTF8.GetBytes(key);
        using (Aes aes = Aes.Create())
        {
            aes.Key = keyBytes;
            aes.IV = new byte[16]; // Initialize with zeros for consistency
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                using (StreamWriter sw = new StreamWriter(cs))
                {
                    sw.Write(plainText);
                }
                // Disposing the writer and crypto stream at the end of the block above flushes the
                // final padded block into ms, so ToArray has to come after that block.
                byte[] encrypted = ms.ToArray();
                return Convert.ToBase64String(encrypted);
            }
        }
    }

    // Basic decryption method
    internal static string Decrypt(string cipherText)
    {
        // Reverses Encrypt: Base64-decodes the input, then reads the plaintext through an AES
        // decrypting stream with the same key and zero IV. Invalid Base64 or non-matching
        // ciphertext throws, and LoadSettingsAsync swallows that error.
        if (string.IsNullOrEmpty(cipherText)) return cipherText;

        var key = "YourFixedKeyHere1234567890123456";

        byte[] keyBytes = Encoding.UTF8.GetBytes(key);
        byte[] cipherBytes = Convert.FromBase64String(cipherText);

        using (Aes aes = Aes.Create())
        {
            aes.Key = keyBytes;
            aes.IV = new byte[16];
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            using (MemoryStream ms = new MemoryStream(cipherBytes))
            using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
            using (StreamReader sr = new StreamReader(cs))
            {
                return sr.ReadToEnd();
            }
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so the setters call this without an
    /// argument.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
        
    
}
