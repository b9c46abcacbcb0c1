/*
 * Exercises IndicatorCommunicationsTcp against a TcpPeer on the loopback, whose handler plays the
 * indicator's side of each exchange. The cases cover echo removal on a terminated read, a read
 * that ends after a quiet period, and OK, error and silent answers to an immediate command. They
 * also cover calls on a closed link, telling a streaming indicator from a silent one, and a
 * Receiving handler that cancels a read.
 */
using System.Diagnostics;
using Core.Connections.Communications;
using Xunit;

namespace Core.Tests;

public class IndicatorCommunicationsTcpTests
{
	[Fact]
	public void GetTerminatedDataReturnsTheReplyWithoutTheEcho()
	{
		using var peer = new TcpPeer(stream =>
		{
			var command = TcpPeer.Read(stream);
			TcpPeer.Write(stream, command);
			Thread.Sleep(100);
			TcpPeer.Write(stream, "  125.5LG \r\n");
		});
		using var link = Open(peer);

		// The echoed "W1\r" is gone, and the reply ends at its \r without the \n the peer sent.
		Assert.Equal("  125.5LG \r", link.GetTerminatedData("W1\r"));
	}

	[Fact]
	public void NonTerminatedReadReturnsWhatArrivedBeforeTheQuietPeriod()
	{
		using var peer = new TcpPeer(stream =>
		{
			TcpPeer.Read(stream);
			TcpPeer.Write(stream, "AB");
			Thread.Sleep(100);
			TcpPeer.Write(stream, "CD");
			Thread.Sleep(1000);
			TcpPeer.Write(stream, "EF");
		});
		using var link = Open(peer);

		// CD arrives 100 ms after AB, inside the 300 ms quiet wait, and EF only after 1000 ms of
		// silence, so EF is left out.
		Assert.Equal("ABCD", link.GetNonTerminatedData("P\r", 0, true, TimeSpan.FromMilliseconds(300)));
	}

	[Theory]
	[InlineData("OK\r\n", true, 1)]
	[InlineData("??\r\n", false, 1)]
	[InlineData(null, false, 3)]
	public void SendImmediateCommandAnswersOkOrErrorAndRetriesSilence(string? reply, bool expected, int expectedSends)
	{
		var sends = 0;
		using var peer = new TcpPeer(stream =>
		{
			while (TcpPeer.Read(stream).Length > 0)
			{
				Interlocked.Increment(ref sends);
				if (reply is not null)
				{
					TcpPeer.Write(stream, reply);
				}
			}
		});
		using var link = Open(peer);

		Assert.Equal(expected, link.SendImmediateCommand("Z1\r", 0, TimeSpan.FromMilliseconds(200), 2));
		// The pause lets the peer's thread count a send that may still be on its way.
		Thread.Sleep(100);
		// A silent peer sees one send plus two retries, three in all, while OK and ?? end after
		// one send.
		Assert.Equal(expectedSends, sends);
	}

	[Fact]
	public void CallsOnAClosedLinkThrow()
	{
		// The link is never opened, so every call throws and IsStreaming is false.
		using var link = new IndicatorCommunicationsTcp("127.0.0.1", 1);

		Assert.Throws<InvalidOperationException>(() => link.GetTerminatedData("W1\r"));
		Assert.Throws<InvalidOperationException>(() => link.GetNonTerminatedData("W1\r"));
		Assert.Throws<InvalidOperationException>(() => link.SendImmediateCommand("Z1\r"));
		Assert.False(link.IsStreaming);
	}

	[Fact]
	public void IsStreamingTellsASendingIndicatorFromASilentOne()
	{
		using var streaming = new TcpPeer(stream =>
		{
			while (true)
			{
				TcpPeer.Write(stream, "\u0002  125.5LG \r\n");
				Thread.Sleep(20);
			}
		});
		// The silent peer accepts the connection but never writes.
		using var silent = new TcpPeer(stream => Thread.Sleep(5000));
		using var streamingLink = Open(streaming);
		using var silentLink = Open(silent);

		Assert.True(streamingLink.IsStreaming);
		Assert.False(silentLink.IsStreaming);
	}

	[Fact]
	public void AReceivingHandlerCanCancelTheRead()
	{
		using var peer = new TcpPeer(stream =>
		{
			TcpPeer.Read(stream);
			TcpPeer.Write(stream, "AB");
			Thread.Sleep(10000);
		});
		using var link = Open(peer);
		// Setting Cancel in the handler ends the read at the first data, well before the 5 second
		// wait.
		link.Receiving += (_, e) => e.Cancel = true;
		var stopwatch = Stopwatch.StartNew();

		Assert.Equal("AB", link.GetNonTerminatedData("P\r", 0, true, TimeSpan.FromSeconds(5)));
		Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(2));
	}

	private static IndicatorCommunicationsTcp Open(TcpPeer peer)
	{
		var link = new IndicatorCommunicationsTcp("127.0.0.1", peer.Port);
		link.Open();
		return link;
	}
}
