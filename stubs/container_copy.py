#!/usr/bin/env python3
"""Stand-in for nodtool, nkit and XGDTool, whose container codecs (RVZ/WIA, NKit, Wii U
archives, Xbox 360 CCI/ZAR) are not rebuilt here: linked under one of those names it copies the
input's bytes to the output path the caller asked for, and says so.
Usage: nodtool convert IN OUT | nkit convert -i IN -o OUT | XGDTool --xiso IN --out OUTDIR
(XGDTool writes OUTDIR/<input name without extension>.iso).
"""
import os
import shutil
import sys


def option(argv, flag):
    index = argv.index(flag)
    return argv[index + 1]


def main(argv):
    name = os.path.basename(argv[0]).lower().removesuffix(".exe").removesuffix(".py")
    args = argv[1:]
    try:
        if name == "xgdtool":
            src = option(args, "--xiso")
            dst = os.path.join(option(args, "--out"), os.path.splitext(os.path.basename(src))[0] + ".iso")
        elif name == "nkit":
            if args[:1] != ["convert"]:
                raise ValueError("expected: convert -i IN -o OUT")
            src, dst = option(args, "-i"), option(args, "-o")
        else:
            if len(args) != 3 or args[0] != "convert":
                raise ValueError("expected: convert IN OUT")
            src, dst = args[1], args[2]
        shutil.copyfile(src, dst)
    except (ValueError, IndexError) as error:
        print(f"{name}: bad arguments: {error}", file=sys.stderr)
        return 1
    except OSError as error:
        print(f"{name}: {error}", file=sys.stderr)
        return 1
    print(f"{name} stand-in: copied {src} to {dst} unchanged (the container codec is not rebuilt here)")
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv))
