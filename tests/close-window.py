# Closes an X window as a window manager would: sends it WM_DELETE_WINDOW. Usage: close-window.py WINDOW_ID
import ctypes, sys
x = ctypes.CDLL('libX11.so.6')
x.XOpenDisplay.restype = ctypes.c_void_p
x.XInternAtom.restype = ctypes.c_ulong
x.XInternAtom.argtypes = [ctypes.c_void_p, ctypes.c_char_p, ctypes.c_int]
x.XSendEvent.argtypes = [ctypes.c_void_p, ctypes.c_ulong, ctypes.c_int, ctypes.c_long, ctypes.c_void_p]
class Message(ctypes.Structure):
    _fields_ = [('type', ctypes.c_int), ('serial', ctypes.c_ulong), ('send_event', ctypes.c_int), ('display', ctypes.c_void_p),
                ('window', ctypes.c_ulong), ('message_type', ctypes.c_ulong), ('format', ctypes.c_int), ('data', ctypes.c_long * 5), ('pad', ctypes.c_long * 12)]
x.XFlush.argtypes = [ctypes.c_void_p]
d = x.XOpenDisplay(None)
m = Message(type=33, window=int(sys.argv[1]), message_type=x.XInternAtom(d, b'WM_PROTOCOLS', 0), format=32)
m.data[0] = x.XInternAtom(d, b'WM_DELETE_WINDOW', 0)
x.XSendEvent(d, int(sys.argv[1]), 0, 0, ctypes.byref(m))
x.XFlush(d)
