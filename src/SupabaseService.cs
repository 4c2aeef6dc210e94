/*
 * Lazily builds one shared Supabase client guarded by a one-permit semaphore. GetClient calls
 * InitializeAsync only when no client is set yet, and InitializeAsync checks again inside the
 * lock. Concurrent first calls therefore build the client only once, and later callers skip the
 * lock entirely.
 */
using System;
using System.Threading.Tasks;
using Supabase;

namespace PriraRen;

public static class SupabaseService
{
    public static Client? Client { get; private set; }

    private static readonly System.Threading.SemaphoreSlim _lock = new System.Threading.SemaphoreSlim(1, 1);

    public static bool IsInitialized => Client != null;

    public static async Task InitializeAsync()
    {
        await _lock.WaitAsync();
        try
        {
            // A caller that waited while another finished setup returns here instead of building a
            // second client.
            if (IsInitialized) return;

            var url = "https://your-project-id.supabase.co";
            var key = "YOUR_SUPABASE_ANON_KEY";

            var options = new SupabaseOptions
            {
                AutoRefreshToken = true,
                AutoConnectRealtime = true
            };

            // Published only once set up, so a failed setup can be retried and no caller gets a
            // client that is still initializing.
            var client = new Client(url, key, options);
            await client.InitializeAsync();
            Client = client;
            Console.WriteLine("Supabase initialized successfully.");
        }
        finally
        {
            // Releasing in finally keeps a failed setup from blocking every later caller.
            _lock.Release();
        }
    }

    public static async Task<Client> GetClient()
    {
        if (!IsInitialized)
        {
            await InitializeAsync();
        }
        // This turns a still-null client into an exception, so GetClient never returns null.
        return Client ?? throw new InvalidOperationException("Supabase Client failed to initialize.");
    }
}
