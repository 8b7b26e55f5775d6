#!/usr/bin/env python3
"""Replacement for the video server, which can't be had here. Written from the client's calls alone:
client_api.php (login, heartbeat, claim, release, progress, output_done, task_done), login.php,
index.php (the material library page), upload.php, tpl.php?list=1 and /media/.
Python 3 standard library only; listens on 127.0.0.1.

    python3 stubs/server/server.py [port [root]]   (default 8080; root holds data/ and media/, default here)

Data a person writes, in data/: users.json (names and passwords), server.json (min_version),
tpl.json (text templates), tasks/*.json (one task a file; "cancelled": true cancels it on the web
side). What the server records (tokens, claims, progress, outputs, finished tasks) goes to
data/state.json; delete that file to start over. Media files live in media/ (make_media.sh makes the
sample task's media).
"""
import copy, glob, html, json, os, secrets, sys, threading, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
# arguments: port (default 8080) and the folder holding data/ and media/ (default: beside this file)
ROOT = sys.argv[2] if len(sys.argv) > 2 else HERE
DATA = os.path.join(ROOT, 'data')
MEDIA = os.path.join(ROOT, 'media')
STATE = os.path.join(DATA, 'state.json')
LOCK = threading.Lock()
TYPES = {'.mp4': 'video/mp4', '.m4a': 'audio/mp4', '.mp3': 'audio/mpeg', '.wav': 'audio/wav',
         '.jpg': 'image/jpeg', '.png': 'image/png', '.ttf': 'font/ttf', '.json': 'application/json'}


def read_json(path, default):
    try:
        with open(path, encoding='utf-8') as f:
            return json.load(f)
    except (OSError, ValueError):
        return default


def load_state():
    s = read_json(STATE, {})
    s.setdefault('tokens', {}); s.setdefault('tasks', {}); s.setdefault('uploads', {})
    return s


def save_state(s):
    tmp = STATE + '.tmp'
    with open(tmp, 'w', encoding='utf-8') as f:
        json.dump(s, f, ensure_ascii=False, indent=1)
    os.replace(tmp, STATE)


def tasks():
    """The task files, by task_id."""
    out = {}
    for path in sorted(glob.glob(os.path.join(DATA, 'tasks', '*.json'))):
        t = read_json(path, None)
        if isinstance(t, dict) and 'task_id' in t:
            out[str(t['task_id'])] = t
    return out


def version_tuple(v):
    try:
        return tuple(int(x) for x in str(v).split('.'))
    except ValueError:
        return (0,)


def check_user(name, password):
    for u in read_json(os.path.join(DATA, 'users.json'), []):
        if u.get('name') == name and u.get('password') == password:
            return True
    return False


def new_token(state, name):
    token = secrets.token_hex(16)
    state['tokens'][token] = name
    return token


def absolute(obj, base):
    """Asset URLs written relative to the server ("/media/...") are handed out absolute."""
    if isinstance(obj, dict):
        return {k: (base + v if k == 'url' and isinstance(v, str) and v.startswith('/') else absolute(v, base))
                for k, v in obj.items()}
    if isinstance(obj, list):
        return [absolute(v, base) for v in obj]
    return obj


def api(action, p, token, base):
    with LOCK:
        state = load_state()
        if action == 'login':
            if not check_user(p.get('name', ''), p.get('password', '')):
                return {'ok': False, 'message': '账号或密码不正确'}
            token = new_token(state, p['name'])
            save_state(state)
            return {'ok': True, 'token': token, 'user': p['name']}
        if token not in state['tokens']:
            return {'ok': False, 'code': 401, 'message': '登录已失效，请重新登录'}
        user = state['tokens'][token]
        if action == 'heartbeat':
            state.setdefault('machines', {})[p.get('machine_code', '')] = {
                'user': user, 'machine_name': p.get('machine_name'), 'version': p.get('version'),
                'free_bytes': p.get('free_bytes'), 'ffmpeg_ok': p.get('ffmpeg_ok'), 'seen': time.strftime('%Y-%m-%d %H:%M:%S')}
            save_state(state)
            return {'ok': True}
        all_tasks = tasks()
        if action == 'claim':
            minimum = read_json(os.path.join(DATA, 'server.json'), {}).get('min_version', '0')
            if version_tuple(p.get('version', '0')) < version_tuple(minimum):
                return {'ok': False, 'code': 426, 'message': '客户端版本过旧（最低 %s），请更新后再制作' % minimum}
            for tid, t in sorted(all_tasks.items(), key=lambda kv: version_tuple(kv[0])):
                rec = state['tasks'].setdefault(tid, {'status': 'queued', 'outputs': {}, 'progress': []})
                if rec['status'] != 'queued' or t.get('cancelled'):
                    continue
                rec['status'] = 'claimed'; rec['machine_code'] = p.get('machine_code', ''); rec['user'] = user
                save_state(state)
                task = absolute(copy.deepcopy(t), base)
                task.pop('cancelled', None)
                for it in task.get('items', []):
                    out = rec['outputs'].get(str(it.get('seq')))
                    it['done'] = bool(out and int(out.get('status', 0)) == 1)
                return {'ok': True, 'task': task}
            return {'ok': True, 'task': None}
        tid = str(p.get('task_id', ''))
        rec = state['tasks'].get(tid)
        if rec is None or tid not in all_tasks:
            return {'ok': False, 'message': '没有这个任务：' + tid}
        if action == 'release':
            rec['status'] = 'queued'; rec.pop('machine_code', None)
        elif action == 'progress':
            rec['progress'].append({'seq': p.get('seq'), 'percent': p.get('percent'), 'message': p.get('message'),
                                    'time': time.strftime('%H:%M:%S')})
            del rec['progress'][:-200]
        elif action == 'output_done':
            rec['outputs'][str(p.get('seq'))] = {k: p.get(k) for k in (
                'status', 'message', 'local_path', 'size_bytes', 'duration_sec', 'machine_name')}
        elif action == 'task_done':
            rec['status'] = 'done'; rec['done'] = {'status': p.get('status'), 'message': p.get('message')}
        else:
            return {'ok': False, 'message': '未知操作：' + action}
        save_state(state)
        return {'ok': True, 'cancelled': bool(all_tasks[tid].get('cancelled'))}


def page(title, body):
    return ('<!doctype html><html lang="zh-CN"><head><meta charset="utf-8"><title>%s</title>'
            '<style>body{font-family:sans-serif;margin:24px;color:#222}section{border:1px solid #ccd;padding:10px;margin:10px 0}'
            '#toast{position:fixed;right:20px;bottom:20px;background:#333;color:#fff;padding:8px 14px;display:none}'
            'img{max-height:320px;border:1px solid #ccc;margin:4px}.bad{color:#b22}</style></head><body>%s</body></html>'
            % (html.escape(title), body))


LOGIN = '''<h2>色选机素材库 - 登录</h2>%s
<form method="post" action="login.php">
<p><label>账号 <input name="name" id="name" autofocus></label></p>
<p><label>密码 <input name="password" id="password" type="password"></label></p>
<p><button type="submit" id="submit">登录</button></p></form>'''

INDEX = '''<h2>色选机素材库</h2>
<p>账号：<b id="user">%(user)s</b> · 本机编号：<b id="machine"></b> ·
<a href="index.php?help=1" target="_blank" id="help">使用说明</a> ·
<a href="%(offsite)s" target="_blank" id="offsite">在其它地址打开</a></p>
<div id="sections"></div>
<section><h3>封面工具</h3>
<p>视频地址 <input id="coverVideo" size="60" value="%(video)s"> 第 <input id="coverSec" size="4" value="1"> 秒
文字 <input id="coverText" value="新品上市"></p>
<p><button id="btnFrame">截取封面帧</button> <button id="btnCoverVideo">视频帧生成封面</button>
<button id="btnCoverFrame">截图生成封面</button> <span id="coverMsg"></span></p>
<img id="framePic" alt=""><img id="coverPic" alt=""></section>
<div id="toast"></div>
<script>
var SECTIONS = %(sections)s, WORK_ID = 1, pending = {};
document.getElementById('machine').textContent = window.__zdClientMachineCode || '（浏览器中）';
function toast(t) { var d = document.getElementById('toast'); d.textContent = t; d.style.display = 'block';
  clearTimeout(toast.timer); toast.timer = setTimeout(function () { d.style.display = 'none'; }, 4000); }
function kb(n) { return (n / 1024).toFixed(1) + ' KB'; }
function renderSections() {
  var box = document.getElementById('sections'); box.innerHTML = '';
  SECTIONS.forEach(function (s, sid) {
    var el = document.createElement('section'); el.id = 'sec_' + s.key;
    el.innerHTML = '<h3></h3><ul></ul><input type="file" multiple accept="video/*">';
    el.querySelector('h3').textContent = s.name;
    var ul = el.querySelector('ul');
    s.files.forEach(function (f) { var li = document.createElement('li'); li.className = 'stored';
      li.textContent = f.name + '（' + kb(f.size) + '，已上传）'; ul.appendChild(li); });
    (pending[s.key] || []).forEach(function (f) { var li = document.createElement('li'); li.className = 'pending' + (f.bad ? ' bad' : '');
      li.textContent = f.file.name + '：' + f.status; ul.appendChild(li); });
    el.querySelector('input').onchange = function (e) { pick(sid, s.key, e.target.files); e.target.value = ''; };
    box.appendChild(el);
  });
}
async function pick(sid, secKey, files) {
  var failed = [], list = pending[secKey] = pending[secKey] || [];
  for (var i = 0; i < files.length; i++) {
    var f = { file: files[i], status: '等待上传', bad: false, duration: 0, width: 0, height: 0, coverBlob: null, coverUrl: '' };
    list.push(f); renderSections();
    await uploadItem(WORK_ID, sid, secKey, list.length - 1, f, failed);
  }
  renderSections();
  if (failed.length) toast(failed.length + ' 个文件没有上传');
}
window.uploadItem = async function (workId, sid, secKey, idx, f, failed) {
  f.status = '上传中'; renderSections();
  try {
    var r = await fetch('upload.php?work=' + workId + '&sec=' + encodeURIComponent(secKey) + '&name=' + encodeURIComponent(f.file.name),
      { method: 'POST', body: f.file, credentials: 'same-origin' });
    var j = await r.json();
    if (!j.ok) throw new Error(j.message || '上传失败');
    SECTIONS[sid].files.push({ name: j.name, size: j.size, url: j.url });
    pending[secKey].splice(pending[secKey].indexOf(f), 1);
    toast('已上传：' + j.name);
  } catch (e) { f.status = '上传失败：' + e.message; f.bad = true; failed.push(f); }
  renderSections();
};
function tool() { var ho = window.chrome && chrome.webview && chrome.webview.hostObjects; return ho && ho.mediaTool; }
function texts() { return JSON.stringify([{ content: document.getElementById('coverText').value, size: 120, pos: 'mc', color: '#FFFF00' }]); }
var lastFrame = '';
async function coverCall(name, fn) {
  var mt = tool(), msg = document.getElementById('coverMsg');
  if (!mt) { msg.textContent = '请在客户端里使用封面工具'; return; }
  msg.textContent = '处理中…';
  try { mt.Trace(name + '：' + document.getElementById('coverVideo').value);
    var res = JSON.parse(await fn(mt));
    if (res.status !== 'ok') { msg.textContent = res.message; return null; }
    msg.textContent = name + '完成 ' + res.width + 'x' + res.height; return res;
  } catch (e) { msg.textContent = '出错：' + e.message; }
}
function sec() { return Number(document.getElementById('coverSec').value) || 0; }
document.getElementById('btnFrame').onclick = async function () {
  var r = await coverCall('截取封面帧', function (mt) { return mt.CaptureCoverFrame(document.getElementById('coverVideo').value, sec()); });
  if (r) { lastFrame = r.base64; document.getElementById('framePic').src = 'data:image/jpeg;base64,' + r.base64; } };
document.getElementById('btnCoverVideo').onclick = async function () {
  var r = await coverCall('视频帧生成封面', function (mt) { return mt.CreateCoverFromVideo(document.getElementById('coverVideo').value, sec(), texts()); });
  if (r) document.getElementById('coverPic').src = 'data:image/jpeg;base64,' + r.base64; };
document.getElementById('btnCoverFrame').onclick = async function () {
  if (!lastFrame) { document.getElementById('coverMsg').textContent = '请先截取封面帧'; return; }
  var r = await coverCall('截图生成封面', function (mt) { return mt.CreateCoverFromFrame(lastFrame, texts()); });
  if (r) document.getElementById('coverPic').src = 'data:image/jpeg;base64,' + r.base64; };
renderSections();
</script>'''

HELP = '''<h2>使用说明</h2><p>在各段落里选择视频文件即可上传；客户端会先检查时长、编码和大小。</p>
<p><a href="index.php">返回素材库</a></p>'''


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write('%s %s\n' % (time.strftime('%H:%M:%S'), fmt % args))

    def base(self):
        return 'http://' + (self.headers.get('Host') or '127.0.0.1:%d' % self.server.server_port)

    def send(self, code, body, ctype='text/html; charset=utf-8', headers=()):
        data = body.encode('utf-8') if isinstance(body, str) else body
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(data)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        if self.command != 'HEAD':
            self.wfile.write(data)

    def send_json(self, obj):
        self.send(200, json.dumps(obj, ensure_ascii=False), 'application/json; charset=utf-8')

    def redirect(self, to, headers=()):
        self.send(302, '', headers=[('Location', to)] + list(headers))

    def body(self):
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def user(self):
        """The signed-in user of the zd_token cookie, or None."""
        for part in (self.headers.get('Cookie') or '').split(';'):
            k, _, v = part.strip().partition('=')
            if k == 'zd_token':
                with LOCK:
                    return load_state()['tokens'].get(v)
        return None

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        u = urllib.parse.urlsplit(self.path)
        q = urllib.parse.parse_qs(u.query)
        if u.path == '/login.php':
            return self.send(200, page('登录', LOGIN % ''))
        if u.path in ('/', '/index.php'):
            user = self.user()
            if user is None:
                return self.redirect('login.php')
            if 'help' in q:
                return self.send(200, page('使用说明', HELP))
            with LOCK:
                ups = load_state()['uploads'].get(user, {})
            secs = [{'key': k, 'name': n, 'files': ups.get(k, [])} for k, n in (('open', '开头'), ('body', '产品展示'), ('end', '结尾'))]
            port = self.server.server_port
            return self.send(200, page('素材库', INDEX % {
                'user': html.escape(user), 'sections': json.dumps(secs, ensure_ascii=False).replace('</', '<\\/'),
                'video': html.escape(self.base() + '/media/clip_a.mp4'), 'offsite': 'http://localhost:%d/login.php' % port}))
        if u.path == '/tpl.php' and 'list' in q:
            return self.send_json({'data': read_json(os.path.join(DATA, 'tpl.json'), [])})
        if u.path.startswith('/media/'):
            rel = urllib.parse.unquote(u.path[len('/media/'):])
            path = os.path.realpath(os.path.join(MEDIA, rel))
            if path.startswith(os.path.realpath(MEDIA) + os.sep) and os.path.isfile(path):
                with open(path, 'rb') as f:
                    return self.send(200, f.read(), TYPES.get(os.path.splitext(path)[1].lower(), 'application/octet-stream'))
        self.send(404, page('404', '<p>没有这个页面</p>'))

    def do_POST(self):
        u = urllib.parse.urlsplit(self.path)
        q = urllib.parse.parse_qs(u.query)
        if u.path == '/client_api.php':
            try:
                p = json.loads(self.body().decode('utf-8') or '{}')
            except ValueError:
                return self.send_json({'ok': False, 'message': '请求格式不对'})
            token = p.get('token') or self.headers.get('X-Token') or ''
            return self.send_json(api(q.get('action', [''])[0], p, token, self.base()))
        if u.path == '/login.php':
            f = urllib.parse.parse_qs(self.body().decode('utf-8'))
            name, password = f.get('name', [''])[0], f.get('password', [''])[0]
            if not check_user(name, password):
                return self.send(200, page('登录', LOGIN % '<p class="bad" id="error">账号或密码不正确</p>'))
            with LOCK:
                state = load_state(); token = new_token(state, name); save_state(state)
            return self.redirect('index.php', [('Set-Cookie', 'zd_token=%s; Path=/; HttpOnly; SameSite=Lax' % token)])
        if u.path == '/upload.php':
            user = self.user()
            if user is None:
                return self.send_json({'ok': False, 'message': '请先登录'})
            name = os.path.basename(q.get('name', ['upload.mp4'])[0]) or 'upload.mp4'
            sec = q.get('sec', ['open'])[0]
            data = self.body()
            folder = os.path.join(MEDIA, 'uploads', secrets.token_hex(4))
            os.makedirs(folder, exist_ok=True)
            with open(os.path.join(folder, name), 'wb') as f:
                f.write(data)
            url = '/media/uploads/%s/%s' % (os.path.basename(folder), urllib.parse.quote(name))
            entry = {'name': name, 'size': len(data), 'url': url}
            with LOCK:
                state = load_state(); state['uploads'].setdefault(user, {}).setdefault(sec, []).append(entry); save_state(state)
            return self.send_json(dict(entry, ok=True))
        self.send(404, page('404', '<p>没有这个页面</p>'))


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
    os.makedirs(MEDIA, exist_ok=True)
    srv = ThreadingHTTPServer(('127.0.0.1', port), Handler)
    print('video server replacement on http://127.0.0.1:%d' % port, flush=True)
    srv.serve_forever()


if __name__ == '__main__':
    main()
