using System.Reflection;
using System.Windows.Input;
using Amazon.S3;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using PriraRen.ViewModels.Storages;
using PriraRen.Views;
using Xunit;

namespace PriraRen.Tests;

/// <summary>
/// The Hotkey and Settings tabs. The storage tests need the S3/R2 stand-in (stubs/S3/start.sh)
/// with AWS_ENDPOINT_URL_S3 and PRIRAREN_R2_ENDPOINT pointing at it and a bucket named
/// "priraren-test"; any access key and secret key are accepted.
/// </summary>
public class SettingsTests
{
    private const string Bucket = "priraren-test";

    private static (uint Modifiers, uint VirtualKey) ParseHotkey(string hotkey)
    {
        var args = new object?[] { hotkey, null, null };
        // ParseHotkey is private with two out parameters. Invoke writes them back into args[1] and
        // args[2].
        var parse = typeof(App).GetMethod("ParseHotkey", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.True((bool)parse.Invoke(App.CurrentApp, args)!);
        return ((uint)args[1]!, (uint)args[2]!);
    }

    /// <summary>
    /// Runs a storage's Test Connection and waits until its button reads "Test Connection" again.
    /// </summary>
    private static async Task TestConnection(ICommand command, Func<string> buttonText)
    {
        command.Execute(null);
        // Waits at most 200 x 50 ms, about 10 s, for the button text to return.
        for (var i = 0; i < 200 && buttonText() != "Test Connection"; i++) await Task.Delay(50);
    }

    [AvaloniaFact]
    public void The_default_hotkey_is_ctrl_and_the_digit_key()
    {
        Assert.Equal((0x0002u, 0x35u), ParseHotkey(new Settings().PrimaryHotkey));
    }

    [AvaloniaFact]
    public void A_recorded_chord_is_shown_saved_and_parsed()
    {
        var window = new Window { Content = new HotkeyView(), Width = 500, Height = 200 };
        window.Show();
        var record = window.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "RecordButton");
        // Clicking the button's centre starts recording, so the next key press is taken as the
        // chord.
        var centre = record.TranslatePoint(new Point(record.Bounds.Width / 2, record.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        window.KeyPress(Key.K, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.K, "K");

        var shown = window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Name == "HotkeyText");
        Assert.Equal("Ctrl + Shift + K", shown.Text);
        var saved = new SettingsStorage().GetPrimaryHotkey();
        Assert.Equal("Ctrl + Shift + K", saved);
        // The default Ctrl alone parses to 0x0002; with Shift added it becomes 0x0006.
        Assert.Equal((0x0006u, 0x4Bu), ParseHotkey(saved));
        window.Close();
    }

    [AvaloniaFact]
    public async Task S3_test_connection_fails_on_an_empty_field_or_a_missing_bucket()
    {
        Assert.NotNull(Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3"));
        // An empty secret key on its own must make the test fail.
        var s3 = new AmazonS3Model { BucketName = Bucket, Region = "us-east-1", AccessKey = "test", SecretKey = "" };
        await TestConnection(s3.TestConnectionCommand, () => s3.TestButtonText);
        Assert.True(s3.ShowFailure);

        s3.SecretKey = "secret";
        s3.BucketName = "no-such-bucket";
        await TestConnection(s3.TestConnectionCommand, () => s3.TestButtonText);
        Assert.True(s3.ShowFailure);
        Assert.False(s3.ShowSuccess);
        // A failed test leaves S3 disabled in the saved settings.
        Assert.False(new SettingsStorage().GetS3IsEnabled());
    }

    [AvaloniaFact]
    public async Task R2_test_connection_succeeds_only_with_every_field_and_the_bucket()
    {
        Assert.NotNull(Environment.GetEnvironmentVariable("PRIRAREN_R2_ENDPOINT"));
        var r2 = new CloudflareR2Model();
        r2.BucketName = Bucket;
        r2.AccountId = "account";
        r2.AccessKey = "test";
        // No secret key has been set yet, so this run must not connect.
        await TestConnection(r2.TestConnectionCommand, () => r2.TestButtonText);
        Assert.True(r2.IsNotConnected);

        r2.SecretKey = "secret";
        r2.BucketName = "no-such-bucket";
        await TestConnection(r2.TestConnectionCommand, () => r2.TestButtonText);
        Assert.True(r2.IsNotConnected);
        Assert.False(new SettingsStorage().GetR2IsEnabled());

        r2.BucketName = Bucket;
        await TestConnection(r2.TestConnectionCommand, () => r2.TestButtonText);
        // Only a passing test marks R2 connected and enabled, and saves it enabled.
        Assert.True(r2.IsConnected);
        Assert.True(r2.IsEnabled);
        Assert.True(new SettingsStorage().GetR2IsEnabled());
    }

    [AvaloniaFact]
    public async Task The_settings_round_trip_keeps_the_secret_encrypted()
    {
        var s3 = new AmazonS3Model { BucketName = Bucket, Region = "us-east-1", AccessKey = "test", SecretKey = "s3-secret" };
        await TestConnection(s3.TestConnectionCommand, () => s3.TestButtonText);
        Assert.True(s3.ShowSuccess);

        var saved = new SettingsStorage().Load().S3;
        Assert.True(saved.IsEnabled);
        Assert.Equal(Bucket, saved.Bucket);
        // The stored secret differs from the plain text, while a fresh model reads it back
        // decrypted.
        Assert.NotEqual("s3-secret", saved.SecretKey);
        var reloaded = new AmazonS3Model();
        Assert.Equal((Bucket, "us-east-1", "test", "s3-secret"),
            (reloaded.BucketName, reloaded.Region, reloaded.AccessKey, reloaded.SecretKey));
        Assert.True(reloaded.IsConnected);

        var prirarenStorage = PrirarenViewModel.Current;
        // Choosing an option saves it at once, with no separate save step.
        prirarenStorage.SelectedSnapAutoRemoveOption = prirarenStorage.SnapAutoRemoveOptions.Single(o => o.Value == 3);
        Assert.Equal(3, new SettingsStorage().GetSnapAutoRemove());

        reloaded.DeleteConnectionCommand.Execute(null);
        // Deleting saves in the background; this polls for up to 5 s.
        for (var i = 0; i < 100 && new SettingsStorage().GetS3IsEnabled(); i++) await Task.Delay(50);
        Assert.Equal("", new AmazonS3Model().BucketName);
        Assert.False(new SettingsStorage().GetS3IsEnabled());
    }

    [AvaloniaFact]
    public async Task The_S3_and_R2_uploads_store_the_png_in_the_saved_bucket_and_return_its_link()
    {
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
        var s3 = new AmazonS3Model { BucketName = Bucket, Region = "us-east-1", AccessKey = "test", SecretKey = "secret" };
        await TestConnection(s3.TestConnectionCommand, () => s3.TestButtonText);
        Assert.Equal($"https://{Bucket}.s3.us-east-1.amazonaws.com/s3.png", await new AmazonS3Model().UploadToS3(png, "s3.png"));

        var r2 = new CloudflareR2Model();
        await Task.Delay(300); // the constructor loads the saved R2 settings without waiting for them
        (r2.BucketName, r2.AccountId, r2.AccessKey, r2.SecretKey, r2.PublicUrl) = (Bucket, "account", "test", "secret", "https://pub.example.com");
        await TestConnection(r2.TestConnectionCommand, () => r2.TestButtonText);
        // The R2 link is the PublicUrl joined with the object name.
        Assert.Equal("https://pub.example.com/r2.png", await new CloudflareR2Model().UploadToR2(png, "r2.png"));

        // S3 and R2 are the one stand-in server; each object is read back from it.
        var config = new AmazonS3Config { ServiceURL = Environment.GetEnvironmentVariable("PRIRAREN_R2_ENDPOINT"), ForcePathStyle = true };
        using var client = new AmazonS3Client("test", "secret", config);
        foreach (var name in new[] { "s3.png", "r2.png" })
        {
            using var stored = await client.GetObjectAsync(Bucket, name);
            using var bytes = new MemoryStream();
            await stored.ResponseStream.CopyToAsync(bytes);
            Assert.Equal(png, bytes.ToArray());
        }
        // The settings, keys and all, stay on this machine and out of the publicly served bucket.
        await Assert.ThrowsAsync<AmazonS3Exception>(() => client.GetObjectAsync(Bucket, "settings.json"));
    }
}
