"""QR code of a short text as a PNG, for the Controller stand-in's OTP seed "barcode" (what an
authenticator app scans). Byte mode, error correction level L, versions 1 to 6 (up to 134 bytes),
mask 0; standard library only."""
import struct
import zlib

# Per version: (data codewords per block, blocks, EC codewords per block) at level L.
BLOCKS = {1: (19, 1, 7), 2: (34, 1, 10), 3: (55, 1, 15), 4: (80, 1, 20), 5: (108, 1, 26), 6: (68, 2, 18)}

EXP, LOG = [0] * 512, [0] * 256
value = 1
for i in range(255):
    EXP[i], LOG[value] = value, i
    value = (value << 1) ^ (0x11D if value & 0x80 else 0)
for i in range(255, 512):
    EXP[i] = EXP[i - 255]


def ec_codewords(data, count):
    """Reed-Solomon remainder of data by the generator polynomial of the given degree."""
    generator = [1]
    for i in range(count):
        generator = [a ^ (EXP[LOG[b] + i] if b else 0) for a, b in zip(generator + [0], [0] + generator)]
    remainder = list(data) + [0] * count
    for i in range(len(data)):
        factor = remainder[i]
        if factor:
            for j, g in enumerate(generator):
                remainder[i + j] ^= EXP[LOG[g] + LOG[factor]] if g else 0
    return remainder[len(data):]


def codewords(text):
    data = text.encode()
    version = next(v for v, (n, blocks, _) in sorted(BLOCKS.items()) if len(data) + 2 <= n * blocks)
    per_block, blocks, ec = BLOCKS[version]
    bits = "0100" + format(len(data), "08b") + "".join(format(b, "08b") for b in data)
    bits += "0" * min(4, per_block * blocks * 8 - len(bits))
    bits += "0" * (-len(bits) % 8)
    stream = [int(bits[i:i + 8], 2) for i in range(0, len(bits), 8)]
    stream += [0xEC, 0x11] * ((per_block * blocks - len(stream)) // 2 + 1)
    chunks = [stream[i * per_block:(i + 1) * per_block] for i in range(blocks)]
    result = [chunk[i] for i in range(per_block) for chunk in chunks]
    result += [code for ecs in zip(*[ec_codewords(chunk, ec) for chunk in chunks]) for code in ecs]
    return version, result


def matrix(text):
    version, words = codewords(text)
    size = 17 + 4 * version
    grid = [[None] * size for _ in range(size)]

    def finder(row, col):
        for r in range(-1, 8):
            for c in range(-1, 8):
                if 0 <= row + r < size and 0 <= col + c < size:
                    ring = max(abs(r - 3), abs(c - 3))
                    grid[row + r][col + c] = ring != 2 and ring != 4
    for row, col in ((0, 0), (0, size - 7), (size - 7, 0)):
        finder(row, col)
    for i in range(8, size - 8):
        grid[6][i] = grid[i][6] = i % 2 == 0
    if version > 1:
        centre = size - 7
        for r in range(-2, 3):
            for c in range(-2, 3):
                grid[centre + r][centre + c] = max(abs(r), abs(c)) != 1
    grid[size - 8][8] = True
    remainder = 0b01000  # level L, mask 0
    for _ in range(10):
        remainder = (remainder << 1) ^ ((remainder >> 9) * 0x537)
    format_bits = (0b01000 << 10 | remainder) ^ 0x5412
    for i in range(15):
        bit = (format_bits >> i) & 1 == 1
        row, col = (i if i < 6 else i + 1 if i < 8 else 8, 8 if i < 8 else (7 if i == 8 else 14 - i))
        grid[row][col] = bit
        if i < 8:
            grid[8][size - 1 - i] = bit
        else:
            grid[size - 15 + i][8] = bit
    bits = [(word >> (7 - b)) & 1 for word in words for b in range(8)]
    index, col, upward = 0, size - 1, True
    while col > 0:
        if col == 6:
            col -= 1
        for step in range(size):
            row = size - 1 - step if upward else step
            for c in (col, col - 1):
                if grid[row][c] is None:
                    bit = bits[index] if index < len(bits) else 0
                    index += 1
                    grid[row][c] = (bit == 1) != ((row + c) % 2 == 0)
        col -= 2
        upward = not upward
    return grid


def png(text, scale=4, border=4):
    grid = matrix(text)
    size = (len(grid) + 2 * border) * scale
    rows = []
    for y in range(size):
        r = y // scale - border
        line = bytes(0 if 0 <= r < len(grid) and 0 <= x // scale - border < len(grid)
                     and grid[r][x // scale - border] else 255 for x in range(size))
        rows.append(b"\x00" + line)

    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xFFFFFFFF)
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", size, size, 8, 0, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(b"".join(rows))) + chunk(b"IEND", b""))
