# Stand-in for Windows runtime packages on Linux runs: writes RuntimeFiles/运行库离线包.zip from
# RuntimeFiles/manifest.json. Entry names are the manifest paths; an .exe entry is the stand-in
# installer (stubs/out/installer.exe), any other entry a short text naming its path, whose size and
# sha256 the manifest carries.
import json, os, zipfile

here = os.path.dirname(os.path.abspath(__file__))
data = os.path.join(here, '..', 'RuntimeFiles')
manifest = json.load(open(os.path.join(data, 'manifest.json'), encoding='utf-8'))
exe = open(os.path.join(here, 'out', 'installer.exe'), 'rb').read()


def payload(path):
    return exe if path.lower().endswith('.exe') else ('norletro stand-in payload: ' + path + '\n').encode('utf-8')


paths = [f['path'] for g in manifest['components'] + manifest['dll_banks'] for f in g.get('files') or []]
with zipfile.ZipFile(os.path.join(data, '运行库离线包.zip'), 'w', zipfile.ZIP_DEFLATED) as z:
    for p in dict.fromkeys(paths):
        z.writestr(p, payload(p))
