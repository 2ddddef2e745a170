/*
 * Checks the remote gateway client's contract. Loopback HTTP endpoints are accepted and given a
 * trailing slash, and plain HTTP to another host is rejected. A one-event source batch must
 * survive a round trip through the wire codec and the JSON serializer with its ids, cursor, end
 * flag and document local time intact.
 */
using NorvaFen.Accounting.Data;
using NorvaFen.Accounting.Integration;
using System;
namespace NorvaFen.Accounting.Desktop {
public static class AccountingDesktopV390SelfTest {
    public static void Run(){
        if(!AccountingBuildIdentity.IsCheckpointAtLeast("0.390"))throw new InvalidOperationException("Remote gateway checkpoint identity is missing.");
        if(!string.Equals(NorvafenRemoteGatewayClient.NormalizeEndpoint("http://localhost:9443"),"http://localhost:9443/",StringComparison.Ordinal))
            throw new InvalidOperationException("Loopback endpoint normalization failed.");
        // Only InvalidOperationException counts as rejection; any other exception propagates and
        // fails the run.
        var remoteRejected=false;try{NorvafenRemoteGatewayClient.NormalizeEndpoint("http://remote-pc:9443/");}
        catch(InvalidOperationException){remoteRejected=true;}
        if(!remoteRejected)throw new InvalidOperationException("Insecure remote HTTP must be rejected.");
        var batch=new NorvafenSourceBatch{ProtocolVersion="1",SourceInstallationId=Guid.NewGuid(),StoreGlobalId="STORE",CursorBefore=2,CursorAfter=3,SourceOutboxMaxId=3,ReadCount=1,ReachedEnd=true};
        batch.Events.Add(new IntegrationEventEnvelope{EventId=Guid.NewGuid(),EventType="Test",SchemaVersion=1,SourceSystem="NorvaFen",
            SourceInstallationId=batch.SourceInstallationId,SourceEntityType="Sale",SourceEntityId="1",SourceEntityVersion=1,OrganizationExternalKey="STORE",
            OccurredAtUtc=new DateTime(2026,8,28,7,0,0,DateTimeKind.Utc),DocumentLocalTime=new DateTime(2026,8,28,10,0,0,DateTimeKind.Unspecified),PayloadJson="{}",PayloadSha256=new string('a',64)});
        var roundTripped=NorvafenSourceGatewayWireCodec.FromWire(NorvafenGatewayJsonSerializer.Deserialize<NorvafenSourceGatewayBatchResponse>(
            NorvafenGatewayJsonSerializer.Serialize(NorvafenSourceGatewayWireCodec.ToWire(batch))));
        // DocumentLocalTime is nullable, so .Value throws if the round trip drops it; the hour
        // must stay 10 and Kind must stay Unspecified.
        if(roundTripped.SourceInstallationId!=batch.SourceInstallationId||roundTripped.CursorAfter!=3||!roundTripped.ReachedEnd
            ||roundTripped.Events[0].DocumentLocalTime.Value.Hour!=10||roundTripped.Events[0].DocumentLocalTime.Value.Kind!=DateTimeKind.Unspecified)
            throw new InvalidOperationException("Remote gateway JSON contract failed.");
    }
}
}
