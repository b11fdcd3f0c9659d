#!/usr/bin/env python3
"""Stand-in for a printer on the network: a small SNMP v1 agent, not the device itself.

Serves on UDP 0.0.0.0:161 the values in the file named by its argument: a line
`community NAME`, and lines `OID TYPE VALUE` with TYPE string, hex or integer. A v1 GetRequest
with the right community gets a GetResponse; an unknown OID gets noSuchName. Replies go out by
a plain sendto, so they leave from the printer's own address even for a broadcast request."""
import socket
import sys

SEQUENCE, INTEGER, OCTET_STRING, OID, GET_REQUEST, GET_RESPONSE = 0x30, 0x02, 0x04, 0x06, 0xA0, 0xA2
NO_SUCH_NAME = 2


def tlv(tag, content):
    if len(content) < 0x80:
        return bytes([tag, len(content)]) + content
    length = len(content).to_bytes((len(content).bit_length() + 7) // 8, "big")
    return bytes([tag, 0x80 | len(length)]) + length + content


def integer(value):
    return tlv(INTEGER, value.to_bytes(value.bit_length() // 8 + 1, "big", signed=True))


def items(data):
    """The (tag, content) pairs of a constructed value's content."""
    position = 0
    while position < len(data):
        tag, length = data[position], data[position + 1]
        position += 2
        if length & 0x80:
            count = length & 0x7F
            length = int.from_bytes(data[position:position + count], "big")
            position += count
        if position + length > len(data):
            raise ValueError("length beyond the data")
        yield tag, data[position:position + length]
        position += length


def encode_oid(text):
    arcs = [int(arc) for arc in text.split(".")]
    content = bytearray()
    for arc in [arcs[0] * 40 + arcs[1]] + arcs[2:]:
        chunk = bytearray([arc & 0x7F])
        while arc > 0x7F:
            arc >>= 7
            chunk.insert(0, 0x80 | (arc & 0x7F))
        content += chunk
    return bytes(content)


def read_values(path):
    community, values = None, {}
    with open(path, encoding="utf-8") as lines:
        for line in lines:
            fields = line.rstrip("\n").split(" ", 2)
            if fields[0] == "community":
                community = fields[1].encode()
            elif len(fields) == 3 and not line.startswith("#"):
                oid, kind, text = fields
                if kind == "integer":
                    values[encode_oid(oid)] = integer(int(text))
                else:
                    content = bytes.fromhex(text) if kind == "hex" else text.encode()
                    values[encode_oid(oid)] = tlv(OCTET_STRING, content)
    return community, values


def answer(request, community, values):
    """The GetResponse to a datagram, or None when it gets no answer."""
    [(tag, message)] = items(request)
    version, sent_community, (pdu_tag, pdu) = list(items(message))
    if tag != SEQUENCE or version != (INTEGER, b"\x00") or sent_community != (OCTET_STRING, community) \
            or pdu_tag != GET_REQUEST:
        return None
    (_, request_id), _, _, (_, bindings) = list(items(pdu))
    status, index, body = 0, 0, b""
    for position, (_, binding) in enumerate(items(bindings), 1):
        (_, oid), _ = list(items(binding))
        if oid not in values and not status:
            status, index = NO_SUCH_NAME, position
        body += tlv(SEQUENCE, tlv(OID, oid) + values.get(oid, b""))
    if status:
        body = bindings
    response = tlv(INTEGER, request_id) + integer(status) + integer(index) + tlv(SEQUENCE, body)
    return tlv(SEQUENCE, integer(0) + tlv(OCTET_STRING, community) + tlv(GET_RESPONSE, response))


def main():
    community, values = read_values(sys.argv[1])
    agent = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    agent.bind(("0.0.0.0", 161))
    while True:
        request, sender = agent.recvfrom(65535)
        try:
            response = answer(request, community, values)
        except (ValueError, IndexError):
            response = None
        if response:
            agent.sendto(response, sender)


if __name__ == "__main__":
    main()
