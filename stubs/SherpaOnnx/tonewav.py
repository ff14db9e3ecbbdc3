#!/usr/bin/env python3
# Stand-in microphone input for the sherpa-onnx stand-in: writes a 16 kHz mono 16-bit WAV of the
# tone code that its recognizers decode (each UTF-16 code unit = four 60 ms sine tones, one per hex
# digit, high digit first, digit d at 600 + 100*d Hz, each followed by 20 ms of silence).
# Usage: python3 tonewav.py out.wav 第一句 第二句 ...
import math
import struct
import sys
import wave

RATE = 16000
AMPLITUDE = 0.3


def silence(seconds):
    return [0.0] * int(RATE * seconds)


def tone(digit):
    freq = 600 + 100 * digit
    return [AMPLITUDE * math.sin(2 * math.pi * freq * i / RATE) for i in range(int(RATE * 0.06))]


def main():
    if len(sys.argv) < 3:
        sys.exit("usage: python3 tonewav.py out.wav 第一句 [第二句 ...]")
    samples = []
    for sentence in sys.argv[2:]:
        samples += silence(1.0)
        data = sentence.encode("utf-16-le")
        for (unit,) in struct.iter_unpack("<H", data):
            for shift in (12, 8, 4, 0):
                samples += tone((unit >> shift) & 0xF) + silence(0.02)
    samples += silence(1.5)
    with wave.open(sys.argv[1], "wb") as out:
        out.setnchannels(1)
        out.setsampwidth(2)
        out.setframerate(RATE)
        out.writeframes(b"".join(struct.pack("<h", int(round(s * 32767))) for s in samples))


if __name__ == "__main__":
    main()
