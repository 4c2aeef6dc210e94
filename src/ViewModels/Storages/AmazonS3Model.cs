using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using CommunityToolkit.Mvvm.Input;

namespace PriraRen.ViewModels.Storages;

/// <summary>
/// The Amazon S3 storage, worked like CloudflareR2Model. Its settings are kept in settings.json
/// under "S3" with the key names of S3Config, the secret key encrypted with CloudflareR2Model's
/// Encrypt. The endpoint is the SDK's own: AWS_ENDPOINT_URL_S3 points it elsewhere.
/// </summary>
public class AmazonS3Model : INotifyPropertyChanged
{
    private string _bucketName = string.Empty;
    private string _region = string.Empty;
    private string _accessKey = string.Empty;
    private string _secretKey = string.Empty;
    private string _testButtonText = "Test Connection";
    private bool _isConnected;
    private bool _showSuccess;
    private bool _showFailure;

    /// <summary>
    /// Also true while no LoginViewModel exists or nobody is signed in, so free-plan limits apply
    /// until a pro account is synced.
    /// </summary>
    public bool IsFreePlan => !(LoginViewModel.Current?.IsProStatus == true);

    public string BucketName
    {
        get => _bucketName;
        set { _bucketName = value; OnPropertyChanged(); }
    }

    public string Region
    {
        get => _region;
        set { _region = value; OnPropertyChanged(); }
    }

    public string AccessKey
    {
        get => _accessKey;
        set { _accessKey = value; OnPropertyChanged(); }
    }

    public string SecretKey
    {
        get => _secretKey;
        set { _secretKey = value; OnPropertyChanged(); }
    }

    public string TestButtonText
    {
        get => _testButtonText;
        set { _testButtonText = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// The storage is enabled: the Delete button shows instead of Test Connection.
    /// </summary>
    public bool IsConnected
    {
        get => _isConnected;
        // CanTestConnection is derived from this, so its change is raised here too or the button
        // binding would go stale.
        set { _isConnected = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanTestConnection)); }
    }

    public bool CanTestConnection => !IsConnected;

    public bool ShowSuccess
    {
        get => _showSuccess;
        set { _showSuccess = value; OnPropertyChanged(); }
    }

    public bool ShowFailure
    {
        get => _showFailure;
        set { _showFailure = value; OnPropertyChanged(); }
    }

    public ICommand TestConnectionCommand { get; }
    public ICommand DeleteConnectionCommand { get; }

    public AmazonS3Model()
    {
        TestConnectionCommand = new RelayCommand(async () => await TestConnection());
        DeleteConnectionCommand = new RelayCommand(DeleteConnection);
        // Each new instance starts from the saved settings, including whether the storage was left
        // enabled.
        LoadSettings();
    }

    /// <summary>
    /// Built from the current fields on every call. The region must be an SDK region name; an
    /// unknown or empty one is handled by the SDK, not here.
    /// </summary>
    private AmazonS3Client CreateClient() =>
        new AmazonS3Client(AccessKey, SecretKey, RegionEndpoint.GetBySystemName(Region));

    private async Task TestConnection()
    {
        TestButtonText = "Testing...";
        try
        {
            // An empty field is thrown into the catch below, so it shows as a failed test and
            // disables the storage.
            if (string.IsNullOrEmpty(BucketName) || string.IsNullOrEmpty(Region) ||
                string.IsNullOrEmpty(AccessKey) || string.IsNullOrEmpty(SecretKey))
            {
                throw new InvalidOperationException("Every field is needed.");
            }

            using var client = CreateClient();
            // Listing at most one key checks the credentials, region and bucket access with the
            // smallest request.
            await client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = BucketName, MaxKeys = 1 });
            // Settings are saved only after the listing succeeds, so a failed test never
            // overwrites the stored values.
            SaveSettings();
            new SettingsStorage().SetS3IsEnabled(true);
            IsConnected = true;
            ShowSuccess = true;
            ShowFailure = false;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            // Every failure, the missing-field case included, also marks the storage disabled in
            // settings.
            new SettingsStorage().SetS3IsEnabled(false);
            IsConnected = false;
            ShowSuccess = false;
            ShowFailure = true;
        }
        // Reset after the try/catch, so the label returns whether the test succeeded or failed.
        TestButtonText = "Test Connection";
    }

    private void DeleteConnection()
    {
        BucketName = string.Empty;
        Region = string.Empty;
        AccessKey = string.Empty;
        SecretKey = string.Empty;
        IsConnected = false;
        ShowSuccess = false;
        ShowFailure = false;
        // Empty values are written, so the stored bucket, region and keys are cleared, not only
        // disabled.
        SaveSettings();
        new SettingsStorage().SetS3IsEnabled(false);
    }

    private void SaveSettings()
    {
        new SettingsStorage().SetS3(new S3Config
        {
            Bucket = BucketName,
            Region = Region,
            AccessKey = AccessKey,
            SecretKey = CloudflareR2Model.Encrypt(SecretKey)
        });
    }

    private void LoadSettings()
    {
        var storage = new SettingsStorage();
        var s3 = storage.Load().S3;
        BucketName = s3.Bucket ?? string.Empty;
        Region = s3.Region ?? string.Empty;
        AccessKey = s3.AccessKey ?? string.Empty;
        // Reverses the Encrypt applied in SaveSettings; a missing secret is decrypted from an
        // empty string.
        SecretKey = CloudflareR2Model.Decrypt(s3.SecretKey ?? string.Empty);
        IsConnected = storage.GetS3IsEnabled();
    }

    public async Task<string> UploadToS3(byte[] imageData, string name)
    {
        LoadSettings(); // Ensure we have the latest settings
        using var client = CreateClient();
        // AutoCloseStream lets the SDK close the stream after the upload, and the using disposes
        // it again, which a MemoryStream allows.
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

        await client.PutObjectAsync(request);
        // The host is the bucket, then s3 and the region; the key is the path. This URL ignores
        // any endpoint override the client may use.
        return $"https://{BucketName}.s3.{Region}.amazonaws.com/{name}";
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
