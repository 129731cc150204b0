// Stand-in for the DORA Workbench app that the real installer carries: answers on port 4202 and nothing more.
require('http').createServer(function (req, res) {
  res.end('DORA Workbench stand-in (stubs/payload), not the real app\n');
}).listen(4202);
