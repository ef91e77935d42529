// Starts the fake S3 server s3rver for tests/Storage.Tests on 127.0.0.1: node server.js <port> <directory>
// The S3 client uploads SigV4 'aws-chunked' bodies, which s3rver would store with their chunk headers: unwrap them first.
'use strict';
const { Readable } = require('stream');
const S3rver = require('s3rver');

const [port, directory] = process.argv.slice(2);
const server = new S3rver({ address: '127.0.0.1', port: Number(port), directory, silent: true });
server.middleware.unshift(async (ctx, next) => {
  if (ctx.get('x-amz-content-sha256').startsWith('STREAMING-')) {
    const chunks = [];
    for await (const c of ctx.req) chunks.push(c);
    const body = Buffer.concat(chunks), parts = [];
    for (let i = 0; ;) { // "<hex size>;chunk-signature=...\r\n<data>\r\n", ending with a size of 0
      const eol = body.indexOf('\r\n', i);
      const size = eol < 0 ? 0 : parseInt(body.toString('latin1', i, eol).split(';')[0], 16);
      if (!size) break;
      parts.push(body.subarray(eol + 2, eol + 2 + size));
      i = eol + 2 + size + 2;
    }
    const data = Buffer.concat(parts), headers = ctx.req.headers;
    headers['content-length'] = String(data.length);
    const encoding = (headers['content-encoding'] || '').split(',').map(s => s.trim()).filter(s => s && s !== 'aws-chunked');
    if (encoding.length) headers['content-encoding'] = encoding.join(','); else delete headers['content-encoding'];
    ctx.req = Readable.from([data]);
  }
  await next();
});
server.run().then(() => console.log('s3rver listening on 127.0.0.1:' + port));
