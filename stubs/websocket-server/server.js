// Stand-in for the application's socket server, which is not here. It listens on loopback at
// the port WEBSOCKET_SERVER_PORT (46000 by default) and gives each connection a GUID. A message
// is JSON {EventName, Data}: "0x12c" subscribes the connection to the event named in Data's
// Event, "0x12d" unsubscribes it, and any other message goes, as {EventName, Data, ClientGuid of
// the sender}, to every connection subscribed to its event.
'use strict';
const crypto = require('crypto');
const { WebSocketServer } = require('ws');

const SUBSCRIBE = '0x12c';
const UNSUBSCRIBE = '0x12d';
const port = Number(process.env.WEBSOCKET_SERVER_PORT || 46000);
const server = new WebSocketServer({ host: '127.0.0.1', port });

server.on('connection', (socket) => {
  socket.clientGuid = crypto.randomUUID();
  socket.events = new Set();
  socket.on('message', (raw) => {
    let message;
    try {
      message = JSON.parse(raw.toString());
    } catch (error) {
      console.error(`${socket.clientGuid}: not JSON: ${error.message}`);
      return;
    }
    const eventname = String(message.EventName || '').toLowerCase();
    if (eventname === SUBSCRIBE || eventname === UNSUBSCRIBE) {
      const subscribed = String(JSON.parse(message.Data).Event || '').toLowerCase();
      if (eventname === SUBSCRIBE) socket.events.add(subscribed);
      else socket.events.delete(subscribed);
      return;
    }
    const out = JSON.stringify({ EventName: eventname, Data: message.Data, ClientGuid: socket.clientGuid });
    for (const client of server.clients) {
      if (client.readyState === client.OPEN && client.events.has(eventname)) client.send(out);
    }
  });
});

server.on('listening', () => console.log(`listening on ws://127.0.0.1:${port}`));
