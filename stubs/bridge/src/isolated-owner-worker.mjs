// Stand-in for the private bridge worker, which is not in this repository: a plain relay that speaks
// the host's private protocol (a 4-byte little-endian length, then UTF-8 JSON) on stdin and stdout.
// Each verified request goes to the browser with its callId; the browser's answer to that callId
// becomes the call's response.
import process from 'node:process';

const calls = new Map();
let pending = Buffer.alloc(0);

function send(message) {
  const body = Buffer.from(JSON.stringify(message), 'utf8');
  const header = Buffer.alloc(4);
  header.writeUInt32LE(body.length, 0);
  process.stdout.write(Buffer.concat([header, body]));
}

function dropCalls(matches) {
  for (const [callId, call] of calls) if (matches(call)) calls.delete(callId);
}

function handle(message) {
  switch (message.type) {
    case 'initialise':
      send({ kind: 'ready' });
      break;
    case 'verified-request':
      calls.set(message.callId, { connectionId: message.connectionId, agentId: message.peer.agentId });
      send({ kind: 'browser', message: { callId: message.callId, peer: message.peer, request: message.request } });
      break;
    case 'browser': {
      const answer = message.message;
      if (answer === null || typeof answer !== 'object' || !calls.delete(answer.callId)) break;
      send({ kind: 'response', callId: answer.callId, response: answer.response, uncertainUse: answer.uncertainUse ?? false });
      break;
    }
    case 'cancel':
      calls.delete(message.callId);
      break;
    case 'close-peer':
      dropCalls((call) => call.connectionId === message.connectionId);
      break;
    case 'revoke-agent':
      dropCalls((call) => call.agentId === message.agentId);
      send({ kind: 'revoked', agentId: message.agentId, ok: true });
      break;
    default:
      process.exit(2);
  }
}

process.stdin.on('data', (chunk) => {
  pending = Buffer.concat([pending, chunk]);
  while (pending.length >= 4 && pending.length >= 4 + pending.readUInt32LE(0)) {
    const length = pending.readUInt32LE(0);
    handle(JSON.parse(pending.subarray(4, 4 + length).toString('utf8')));
    pending = pending.subarray(4 + length);
  }
});
process.stdin.on('end', () => process.exit(0));
