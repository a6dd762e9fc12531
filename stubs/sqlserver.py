#!/usr/bin/env python3
"""Stand-in for a named SQL Server instance, for running TCSSP where no SQL Server runs.

It answers the SQL Browser on UDP 127.0.0.1:1434 and speaks as much TDS 7.4 on TCP 127.0.0.1 as
Mono's SqlClient needs for the installer and its tests, handing the SQL to SQLite: each database
is one file <name>.db in the --data folder, master among them. Any SQL login is accepted."""
import argparse, os, re, socket, socketserver, sqlite3, struct, threading

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
USE = re.compile(r'\s*use\s+\[?([^\]\s;]+)\]?[\s;]*$', re.I)
data_folder = None


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def us_varchar(text):
    return struct.pack('<H', len(text)) + text.encode('utf-16-le')


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(kind, status, count=0, select=False):
    return struct.pack('<BHHQ', kind, status, 0xC1 if select else 0, count)


def error(message, number=50000, severity=16):
    return token(0xAA, struct.pack('<iBB', number, 1, severity) + us_varchar(message) + b_varchar('TCSS')
                 + b_varchar('') + struct.pack('<i', 1))


def databases():
    return [name[:-3] for name in os.listdir(data_folder) if name.endswith('.db')]


def results(cursor):
    """COLMETADATA and ROW tokens: a column of integers that fit is INT, of larger ones BIGINT,
    anything else NVARCHAR."""
    rows = cursor.fetchall()
    sizes = []
    for i in range(len(cursor.description)):
        values = [row[i] for row in rows if row[i] is not None]
        integers = all(isinstance(value, int) for value in values)
        sizes.append(0 if not integers else 4 if all(-2**31 <= value < 2**31 for value in values) else 8)
    out = b'\x81' + struct.pack('<H', len(sizes))
    for size, column in zip(sizes, cursor.description):
        kind = bytes([0x26, size]) if size else b'\xe7' + struct.pack('<H', 8000) + COLLATION
        out += struct.pack('<IH', 0, 1) + kind + b_varchar(column[0])
    for row in rows:
        out += b'\xd1'
        for size, value in zip(sizes, row):
            if value is None:
                out += b'\0' if size else b'\xff\xff'
            elif size:
                out += bytes([size]) + value.to_bytes(size, 'little', signed=True)
            else:
                text = str(value).encode('utf-16-le')
                out += struct.pack('<H', len(text)) + text
    return out, len(rows)


def rpc_parameters(data, pos):
    """The parameters of an RPC: (name, value) pairs, for the types that SqlClient sends for
    strings and integers."""
    params = []
    while pos < len(data):
        length = data[pos]
        name = data[pos + 1:pos + 1 + 2 * length].decode('utf-16-le')
        kind = data[pos + 2 + 2 * length]
        pos += 3 + 2 * length
        if kind == 0x26:
            size = data[pos + 1]
            value = int.from_bytes(data[pos + 2:pos + 2 + size], 'little', signed=True) if size else None
            pos += 2 + size
        elif kind == 0xE7:
            limit = struct.unpack_from('<H', data, pos)[0]
            pos += 7
            if limit == 0xFFFF:
                total = struct.unpack_from('<Q', data, pos)[0]
                pos += 8
                value = None if total == 2**64 - 1 else b''
                while value is not None:
                    chunk = struct.unpack_from('<I', data, pos)[0]
                    value += data[pos + 4:pos + 4 + chunk]
                    pos += 4 + chunk
                    if chunk == 0:
                        break
            else:
                size = struct.unpack_from('<H', data, pos)[0]
                value = None if size == 0xFFFF else data[pos + 2:pos + 2 + size]
                pos += 2 + (0 if size == 0xFFFF else size)
            value = None if value is None else value.decode('utf-16-le')
        else:
            raise sqlite3.NotSupportedError('Parameter type 0x%02X is not supported here.' % kind)
        params.append((name, value))
    return params


class Session(socketserver.BaseRequestHandler):
    def handle(self):
        self.name = self.login_name = None
        try:
            while True:
                kind, status, data = self.receive()
                if kind == 0x12:
                    self.send(self.prelogin())
                elif kind == 0x10:
                    self.send(self.login(data))
                elif kind in (0x01, 0x03):
                    reply = self.reset() if status & 0x08 else b''
                    if kind == 0x01:
                        sql = data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le')
                        self.send(reply + self.run(sql, {}, 0xFD, 0xFD))
                    else:
                        self.send(reply + self.rpc(data))
        except (EOFError, ConnectionError):
            pass

    def read(self, size):
        data = b''
        while len(data) < size:
            part = self.request.recv(size - len(data))
            if not part:
                raise EOFError
            data += part
        return data

    def receive(self):
        data = b''
        while True:
            kind, status, length = struct.unpack('>BBH', self.read(8)[:4])
            data += self.read(length - 8)
            if status & 0x01:
                return kind, status, data

    def send(self, data):
        chunks = [data[i:i + 4088] for i in range(0, len(data), 4088)] or [b'']
        for number, chunk in enumerate(chunks, 1):
            last = number == len(chunks)
            self.request.sendall(struct.pack('>BBHHBB', 4, int(last), len(chunk) + 8, 0, number % 256, 0) + chunk)

    def prelogin(self):
        # VERSION, ENCRYPTION not supported (so no TLS), INSTOPT matched, MARS off.
        options = [(0, bytes([15, 0, 7, 208, 0, 0])), (1, b'\x02'), (2, b'\x00'), (4, b'\x00')]
        head, body = b'', b''
        for option, value in options:
            head += struct.pack('>BHH', option, 5 * len(options) + 1 + len(body), len(value))
            body += value
        return head + b'\xff' + body

    def login(self, data):
        def field(offset):
            start, length = struct.unpack_from('<HH', data, offset)
            return data[start:start + 2 * length].decode('utf-16-le')

        if not field(40):
            return error("Login failed. Only SQL logins are accepted here.", 18456, 14) + done(0xFD, 0x02)
        try:
            change = self.use(field(68) or 'master')
        except sqlite3.Error as e:
            return error('Cannot open database requested by the login. %s' % e, 4060, 11) + done(0xFD, 0x02)
        self.login_name = self.name
        ack = b'\x01' + bytes([0x74, 0, 0, 4]) + b_varchar('sqlserver.py') + bytes([15, 0, 7, 208])
        return (change + token(0xE3, b'\x07\x05' + COLLATION + b'\x00')
                + token(0xE3, b'\x04' + b_varchar('4096') + b_varchar('4096')) + token(0xAD, ack) + done(0xFD, 0))

    def use(self, name):
        found = [database for database in databases() if database.lower() == name.lower()]
        if not found:
            raise sqlite3.OperationalError("Database '%s' does not exist. Make sure that the name is entered correctly." % name)
        old, self.name = self.name or '', found[0]
        self.db = sqlite3.connect(os.path.join(data_folder, self.name + '.db'), isolation_level=None)
        self.db.execute('CREATE TEMP TABLE sysdatabases (name TEXT COLLATE NOCASE)')
        return token(0xE3, b'\x01' + b_varchar(self.name) + b_varchar(old))

    def reset(self):
        """A pooled connection's reset takes the session back to the database of its login."""
        self.use(self.login_name)
        return token(0xE3, b'\x12\x00\x00')

    def rpc(self, data):
        pos = struct.unpack_from('<I', data)[0]
        if data[pos:pos + 4] != b'\xff\xff\x0a\x00':
            return error('Only sp_executesql is supported here.') + done(0xFE, 0x02)
        try:
            params = rpc_parameters(data, pos + 6)
        except sqlite3.Error as e:
            return error(str(e)) + done(0xFE, 0x02)
        return self.run(params[0][1], {name.lstrip('@'): value for name, value in params[2:]}, 0xFF, 0xFE)

    def run(self, sql, params, inner, final):
        """Runs each statement of a batch, stopping at the first error."""
        out = b''
        try:
            match = USE.match(sql)
            if match:
                return self.use(match.group(1)) + done(final, 0)
            self.db.execute('DELETE FROM sysdatabases')
            self.db.executemany('INSERT INTO sysdatabases VALUES (?)', [(name,) for name in databases()])
            statement = ''
            for part in re.sub(r'\b(\w+\.)?dbo\.', '', sql, flags=re.I).split(';'):
                statement += part + ';'
                if sqlite3.complete_statement(statement):
                    if statement.strip(' \t\r\n;'):
                        cursor = self.db.execute(statement, params)
                        if cursor.description:
                            rows, count = results(cursor)
                            out += rows + done(inner, 0x11, count, True)
                        else:
                            out += done(inner, 0x11, max(cursor.rowcount, 0))
                    statement = ''
        except sqlite3.Error as e:
            return out + error(str(e)) + done(final, 0x02)
        return out + done(final, 0)


def browser(instance, port):
    """SQL Browser: answers a request for this instance with its TCP port; other names get none."""
    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    udp.bind(('127.0.0.1', 1434))
    while True:
        request, peer = udp.recvfrom(1024)
        if request[:1] == b'\x04' and request[1:].rstrip(b'\0').decode('latin-1').lower() == instance.lower():
            text = 'ServerName;%s;InstanceName;%s;IsClustered;No;Version;15.0.2000.5;tcp;%d;;' % (
                socket.gethostname(), instance, port)
            udp.sendto(b'\x05' + struct.pack('<H', len(text)) + text.encode('ascii'), peer)


if __name__ == '__main__':
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument('--data', required=True, help='folder of the databases, one <name>.db each')
    parser.add_argument('--instance', default='TCSS')
    parser.add_argument('--port', type=int, default=1433)
    args = parser.parse_args()
    data_folder = args.data
    os.makedirs(data_folder, exist_ok=True)
    sqlite3.connect(os.path.join(data_folder, 'master.db')).close()
    threading.Thread(target=browser, args=(args.instance, args.port), daemon=True).start()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer(('127.0.0.1', args.port), Session).serve_forever()
