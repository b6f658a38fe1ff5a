/*
 * Finds companion API hosts on the local IPv4 networks. GetLocalSubnets and ScanAsync both walk
 * the up, non-loopback, non-tunnel interfaces. GetLocalSubnets turns each IPv4 address into a /24
 * label. ScanAsync expands each address into the .1–.254 hosts of its /24 and probes every host at
 * most 48 at a time. A quick TCP connect check decides whether a host gets a full CompanionClient
 * probe. Only probes that report IsWelneLia are returned, sorted by host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using WelneLia.Companion.Api;
using WelneLia.Companion.Api.Models;

namespace WelneLia.Hub.Services;

internal sealed class NetworkScanProgress
{
    public int Completed { get; set; }
    public int Total { get; set; }
    public string CurrentHost { get; set; } = string.Empty;
}

internal static class NetworkScanService
{
    private const int DefaultPort = 8765;
    private const int TcpTimeoutMs = 1500;
    private const int MaxParallel = 48;

    /// <summary>
    /// The HashSet collapses interfaces sharing a /24 into one label.
    /// </summary>
    public static IReadOnlyList<string> GetLocalSubnets()
    {
        var subnets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
                continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                continue;

            foreach (UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;
                if (IPAddress.IsLoopback(addr.Address))
                    continue;

                string? label = BuildSubnetLabel(addr.Address, addr.IPv4Mask);
                if (!string.IsNullOrWhiteSpace(label))
                    subnets.Add(label);
            }
        }

        return subnets.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static async Task<IReadOnlyList<ApiProbeResult>> ScanAsync(
        int port,
        string? optionalToken,
        IProgress<NetworkScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Zero or negative ports fall back to DefaultPort.
        if (port <= 0)
            port = DefaultPort;

        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
                continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                continue;

            foreach (UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;
                if (IPAddress.IsLoopback(addr.Address))
                    continue;

                // The host's own address is also produced by the expansion below; the HashSet
                // keeps one copy, and two NICs on the same /24 still yield only 254 targets.
                targets.Add(addr.Address.ToString());

                foreach (string host in ExpandSubnetHosts(addr.Address, addr.IPv4Mask))
                    targets.Add(host);
            }
        }

        var hostList = targets.ToList();
        var results = new List<ApiProbeResult>();
        int completed = 0;
        int total = hostList.Count;

        // Each host takes a slot before its task starts and gives it back in the task's finally,
        // so at most MaxParallel probes run at once.
        using var gate = new SemaphoreSlim(MaxParallel);
        var tasks = new List<Task>();

        foreach (string host in hostList)
        {
            // A cancel stops starting probes; those already started are awaited below, so none
            // outlives the gate or the scan.
            if (cancellationToken.IsCancellationRequested)
                break;
            // This wait does not observe the token; cancellation is only noticed at the top of the
            // loop.
            await gate.WaitAsync().ConfigureAwait(false);

            tasks.Add(Task.Run(async () =>
            {
                try
                {
                    // This first report carries the count as it was when the task started, so it
                    // can lag behind other tasks.
                    progress?.Report(new NetworkScanProgress
                    {
                        Completed = completed,
                        Total = total,
                        CurrentHost = host
                    });

                    // Closed or unreachable ports skip the costlier HTTP-level probe.
                    if (!await IsTcpPortOpenAsync(host, port, cancellationToken).ConfigureAwait(false))
                        return;

                    using var client = new CompanionClient();
                    ApiProbeResult probe = await client.ProbeAsync(host, port, optionalToken, cancellationToken)
                        .ConfigureAwait(false);

                    if (probe.IsWelneLia)
                    {
                        // Tasks finish concurrently, so additions to the shared list are
                        // serialized.
                        lock (results)
                            results.Add(probe);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation escapes the task so Task.WhenAll surfaces it; every other
                    // failure is treated as a host without the service.
                    throw;
                }
                catch
                {
                    // Hosts without WelneLia are expected; keep scanning.
                }
                finally
                {
                    // The increment is atomic because many tasks finish at the same time.
                    Interlocked.Increment(ref completed);
                    progress?.Report(new NetworkScanProgress
                    {
                        Completed = completed,
                        Total = total,
                        CurrentHost = host
                    });
                    gate.Release();
                }
            }, cancellationToken));
        }

        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }

        // If the loop stopped early on cancellation and every started task still finished
        // normally, this throws instead of returning partial results.
        cancellationToken.ThrowIfCancellationRequested();
        return results.OrderBy(r => r.Host, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Returns false on timeout, on a refused or failed connect, and when the token cancels the
    /// delay, because the resulting exception is swallowed.
    /// </summary>
    private static async Task<bool> IsTcpPortOpenAsync(
        string host,
        int port,
        CancellationToken cancellationToken)
    {
        TcpClient? tcp = null;
        try
        {
            tcp = new TcpClient();
            Task connectTask = tcp.ConnectAsync(host, port);
            Task delayTask = Task.Delay(TcpTimeoutMs, cancellationToken);
            // Races the connect against a 1500 ms delay; if the delay wins, the pending connect is
            // abandoned and the socket is closed in finally.
            Task winner = await Task.WhenAny(connectTask, delayTask).ConfigureAwait(false);
            if (winner != connectTask)
                return false;

            await connectTask.ConfigureAwait(false);
            return tcp.Connected;
        }
        catch
        {
            return false;
        }
        finally
        {
            tcp?.Close();
        }
    }

    /// <summary>
    /// Labels the address's own /24, the range ScanAsync probes, whatever the mask.
    /// </summary>
    internal static string? BuildSubnetLabel(IPAddress address, IPAddress? mask)
    {
        if (address == null || mask == null)
            return null;

        byte[] ip = address.GetAddressBytes();
        byte[] maskBytes = mask.GetAddressBytes();
        if (ip.Length != 4 || maskBytes.Length != 4)
            return null;

        return $"{ip[0]}.{ip[1]}.{ip[2]}.0/24";
    }

    /// <summary>
    /// Yields the same /24 that BuildSubnetLabel reports, ignoring the mask.
    /// </summary>
    private static IEnumerable<string> ExpandSubnetHosts(IPAddress address, IPAddress? mask)
    {
        if (address == null)
            yield break;

        byte[] ip = address.GetAddressBytes();
        if (ip.Length != 4)
            yield break;

        string prefix = $"{ip[0]}.{ip[1]}.{ip[2]}.";
        for (int last = 1; last <= 254; last++)
            yield return prefix + last;
    }
}
