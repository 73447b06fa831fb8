// Socket.IO server for tests/MessagingTests.cs: node server.js PORT TOKEN (on 127.0.0.1; ends with its stdin).
const http = require('http').createServer();
const { Server } = require('socket.io');
const [port, token] = process.argv.slice(2);
const io = new Server(http, { transports: ['websocket'] });
io.use((socket, next) => {
  const ok = socket.handshake.auth.token === token && socket.handshake.headers.authorization === 'Bearer ' + token;
  next(ok ? undefined : new Error('unauthorized'));
});
io.on('connection', socket => {
  socket.emit('hello', 'world', 7);
  socket.on('echo', (...args) => socket.emit('echoed', ...args));
});
http.listen(Number(port), '127.0.0.1', () => console.log('listening'));
process.stdin.on('end', () => process.exit(0)).resume();
