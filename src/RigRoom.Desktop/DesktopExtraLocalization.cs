/*
 * Maps English interface strings to Spanish, French, German, Portuguese, Russian, Indonesian,
 * Vietnamese and Thai text. Translate looks the English string up in a fixed table keyed by its
 * exact text. A hit yields an array whose position is chosen by the language. A miss is handed on
 * to DesktopMachineLocalization.Translate with the same language and string.
 * DesktopLocalization.Text calls in here with its current language whenever one of those eight
 * languages is active. The table is built once, when the class is first used, and is only read
 * after that.
 */
namespace RigRoom.Desktop;

using System;
using System.Collections.Generic;

/// <summary>
/// Holds no state besides the read-only table, so Translate can be called from any thread once the
/// type is initialized. A string that a caller passes in but that is missing from the table
/// silently goes to the fallback translator instead of failing.
/// </summary>
internal static class DesktopExtraLocalization
{
    /// <summary>
    /// Returns the text shown for english in language. For example, Translate(French, "Save") finds
    /// the "Save" entry, maps French to index 1 and returns "Enregistrer". Translate(English,
    /// "Save") finds the same entry, but English gets index -1, so "Save" comes back unchanged.
    /// Translate(Spanish, "Unknown") has no entry and returns whatever
    /// DesktopMachineLocalization.Translate gives for it.
    /// </summary>
    internal static string Translate(DesktopLanguage language, string english)
    {
        // The lookup runs before the language is checked. A string missing from the table is
        // therefore delegated for every language, including English, Korean, Chinese and Japanese,
        // and not only for the eight languages listed below. Because the table's comparer is
        // ordinal, a key that differs only in case, spacing or punctuation also counts as missing
        // and is delegated.
        if (!Copy.TryGetValue(english, out var values)) return DesktopMachineLocalization.Translate(language, english);
        // These positions define the column order of every array in Copy: Spanish 0, French 1,
        // German 2, Portuguese 3, Russian 4, Indonesian 5, Vietnamese 6, Thai 7. Reordering a case
        // or adding a language here without changing every array the same way would return the
        // wrong language's text. An array shorter than eight entries would throw
        // IndexOutOfRangeException for the missing positions.
        var index = language switch
        {
            DesktopLanguage.Spanish => 0,
            DesktopLanguage.French => 1,
            DesktopLanguage.German => 2,
            DesktopLanguage.Portuguese => 3,
            DesktopLanguage.Russian => 4,
            DesktopLanguage.Indonesian => 5,
            DesktopLanguage.Vietnamese => 6,
            DesktopLanguage.Thai => 7,
            _ => -1
        };
        // Any language without a column gets -1 and receives the English key back as is. This
        // covers English, Korean, Chinese and Japanese, and any other enum value. The English text
        // is a readable result because the key itself is the English wording.
        return index < 0 ? english : values[index];
    }

    /// <summary>
    /// Table from English text to its eight translations, in the column order given by the switch
    /// in Translate. StringComparer.Ordinal makes a match exact and case-sensitive, so a key must
    /// equal the english argument given to DesktopLocalization.Text character for character. That
    /// includes the single "…" ellipsis character and the "·" separator. The entries use indexer
    /// initializers, so a repeated key would not throw; the later array would silently replace the
    /// earlier one. Different keys may share translations, as "Quit RigRoom" and "Exit RigRoom" do,
    /// because each English wording needs its own key to be found.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> Copy = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["Open RigRoom"] = new[]{"Abrir RigRoom","Ouvrir RigRoom","RigRoom öffnen","Abrir RigRoom","Открыть RigRoom","Buka RigRoom","Mở RigRoom","เปิด RigRoom"},
        ["Apply update…"] = new[]{"Aplicar actualización…","Appliquer la mise à jour…","Update anwenden…","Aplicar atualização…","Применить обновление…","Terapkan pembaruan…","Áp dụng bản cập nhật…","ใช้การอัปเดต…"},
        ["Quit RigRoom"] = new[]{"Salir de RigRoom","Quitter RigRoom","RigRoom beenden","Sair do RigRoom","Выйти из RigRoom","Keluar dari RigRoom","Thoát RigRoom","ออกจาก RigRoom"},
        ["RigRoom · Waiting for a connection"] = new[]{"RigRoom · Esperando conexión","RigRoom · En attente de connexion","RigRoom · Verbindung wird erwartet","RigRoom · Aguardando conexão","RigRoom · Ожидание подключения","RigRoom · Menunggu koneksi","RigRoom · Đang chờ kết nối","RigRoom · กำลังรอการเชื่อมต่อ"},
        ["The connection service keeps running in the notification area."] = new[]{"El servicio de conexión sigue activo en el área de notificación.","Le service de connexion continue dans la zone de notification.","Der Verbindungsdienst läuft im Infobereich weiter.","O serviço de conexão continua na área de notificação.","Служба подключения продолжает работать в области уведомлений.","Layanan koneksi tetap berjalan di area notifikasi.","Dịch vụ kết nối tiếp tục chạy trong vùng thông báo.","บริการเชื่อมต่อจะทำงานต่อในพื้นที่แจ้งเตือน"},
        ["Connection"] = new[]{"Conexión","Connexion","Verbindung","Conexão","Подключение","Koneksi","Kết nối","การเชื่อมต่อ"},
        ["Quick launch"] = new[]{"Inicio rápido","Lancement rapide","Schnellstart","Início rápido","Быстрый запуск","Jalankan cepat","Khởi chạy nhanh","เปิดด่วน"},
        ["Choose language"] = new[]{"Elegir idioma","Choisir la langue","Sprache auswählen","Escolher idioma","Выбрать язык","Pilih bahasa","Chọn ngôn ngữ","เลือกภาษา"},
        ["Current PC"] = new[]{"PC actual","PC actuel","Aktueller PC","PC atual","Текущий ПК","PC saat ini","PC hiện tại","พีซีปัจจุบัน"},
        ["Device connection"] = new[]{"Conexión del dispositivo","Connexion de l’appareil","Geräteverbindung","Conexão do dispositivo","Подключение устройства","Koneksi perangkat","Kết nối thiết bị","การเชื่อมต่ออุปกรณ์"},
        ["Add to your phone with a QR or connection code"] = new[]{"Añádelo al teléfono mediante QR o código","Ajoutez-le au téléphone par QR ou code","Per QR oder Code zum Telefon hinzufügen","Adicione ao celular com QR ou código","Добавьте на телефон по QR или коду","Tambahkan ke ponsel dengan QR atau kode","Thêm vào điện thoại bằng QR hoặc mã","เพิ่มลงโทรศัพท์ด้วย QR หรือรหัส"},
        ["Mobile remote control"] = new[]{"Control remoto móvil","Contrôle à distance mobile","Mobile Fernsteuerung","Controle remoto móvel","Мобильное удалённое управление","Kontrol jarak jauh seluler","Điều khiển từ xa di động","การควบคุมระยะไกลผ่านมือถือ"},
        ["Pairing code"] = new[]{"Código de conexión","Code de connexion","Verbindungscode","Código de conexão","Код подключения","Kode koneksi","Mã kết nối","รหัสเชื่อมต่อ"},
        ["Phone access"] = new[]{"Acceso del teléfono","Accès du téléphone","Telefonzugriff","Acesso do celular","Доступ с телефона","Akses ponsel","Truy cập điện thoại","การเข้าถึงจากโทรศัพท์"},
        ["Remote power"] = new[]{"Energía remota","Alimentation à distance","Remote-Energie","Energia remota","Удалённое питание","Daya jarak jauh","Nguồn từ xa","พลังงานระยะไกล"},
        ["Remote sign-in"] = new[]{"Inicio de sesión remoto","Connexion Windows à distance","Remote-Anmeldung","Login remoto","Удалённый вход","Masuk jarak jauh","Đăng nhập từ xa","เข้าสู่ระบบระยะไกล"},
        ["Running"] = new[]{"En ejecución","En cours","Wird ausgeführt","Em execução","Работает","Berjalan","Đang chạy","กำลังทำงาน"},
        ["Waiting for telemetry"] = new[]{"Esperando telemetría","En attente des données","Warten auf Telemetrie","Aguardando telemetria","Ожидание телеметрии","Menunggu telemetri","Đang chờ dữ liệu","กำลังรอข้อมูล"},
        ["Add program"] = new[]{"Añadir programa","Ajouter un programme","Programm hinzufügen","Adicionar programa","Добавить программу","Tambah program","Thêm chương trình","เพิ่มโปรแกรม"},
        ["Remove"] = new[]{"Eliminar","Supprimer","Entfernen","Remover","Удалить","Hapus","Xóa","ลบ"},
        ["Save"] = new[]{"Guardar","Enregistrer","Speichern","Salvar","Сохранить","Simpan","Lưu","บันทึก"},
        ["Cancel"] = new[]{"Cancelar","Annuler","Abbrechen","Cancelar","Отмена","Batal","Hủy","ยกเลิก"},
        ["A new code is coming shortly"] = new[]{"En breve aparecerá un código nuevo","Un nouveau code va bientôt apparaître","In Kürze erscheint ein neuer Code","Um novo código aparecerá em breve","Скоро появится новый код","Kode baru akan segera muncul","Mã mới sẽ sớm xuất hiện","รหัสใหม่จะปรากฏในไม่ช้า"},
        ["All files"] = new[]{"Todos los archivos","Tous les fichiers","Alle Dateien","Todos os arquivos","Все файлы","Semua file","Tất cả tệp","ไฟล์ทั้งหมด"},
        ["Allow phone access"] = new[]{"Permitir acceso desde el teléfono","Autoriser l’accès depuis le téléphone","Zugriff vom Telefon erlauben","Permitir acesso pelo celular","Разрешить доступ с телефона","Izinkan akses dari ponsel","Cho phép truy cập từ điện thoại","อนุญาตการเข้าถึงจากโทรศัพท์"},
        ["Change"] = new[]{"Cambiar","Modifier","Ändern","Alterar","Изменить","Ubah","Thay đổi","เปลี่ยน"},
        ["Check for updates…"] = new[]{"Buscar actualizaciones…","Rechercher des mises à jour…","Nach Updates suchen…","Verificar atualizações…","Проверить обновления…","Periksa pembaruan…","Kiểm tra bản cập nhật…","ตรวจหาการอัปเดต…"},
        ["Choose items"] = new[]{"Elegir elementos","Choisir des éléments","Elemente auswählen","Escolher itens","Выбрать элементы","Pilih item","Chọn mục","เลือกรายการ"},
        ["Choose quick-launch items"] = new[]{"Elegir elementos de inicio rápido","Choisir les éléments de lancement rapide","Schnellstartelemente auswählen","Escolher itens de início rápido","Выбрать элементы быстрого запуска","Pilih item peluncuran cepat","Chọn mục khởi chạy nhanh","เลือกรายการเปิดด่วน"},
        ["Choose where files sent from your phone are saved."] = new[]{"Elige dónde se guardarán los archivos enviados desde el teléfono.","Choisissez où enregistrer les fichiers envoyés depuis le téléphone.","Wählen Sie den Speicherort für vom Telefon gesendete Dateien.","Escolha onde salvar os arquivos enviados pelo celular.","Выберите папку для файлов, отправленных с телефона.","Pilih lokasi penyimpanan file yang dikirim dari ponsel.","Chọn nơi lưu tệp được gửi từ điện thoại.","เลือกตำแหน่งบันทึกไฟล์ที่ส่งจากโทรศัพท์"},
        ["Close"] = new[]{"Cerrar","Fermer","Schließen","Fechar","Закрыть","Tutup","Đóng","ปิด"},
        ["Copy code"] = new[]{"Copiar código","Copier le code","Code kopieren","Copiar código","Копировать код","Salin kode","Sao chép mã","คัดลอกรหัส"},
        ["Exit RigRoom"] = new[]{"Salir de RigRoom","Quitter RigRoom","RigRoom beenden","Sair do RigRoom","Выйти из RigRoom","Keluar dari RigRoom","Thoát RigRoom","ออกจาก RigRoom"},
        ["Files received from phone"] = new[]{"Archivos recibidos del teléfono","Fichiers reçus du téléphone","Vom Telefon empfangene Dateien","Arquivos recebidos do celular","Файлы, полученные с телефона","File yang diterima dari ponsel","Tệp nhận từ điện thoại","ไฟล์ที่ได้รับจากโทรศัพท์"},
        ["Hide window"] = new[]{"Ocultar ventana","Masquer la fenêtre","Fenster ausblenden","Ocultar janela","Скрыть окно","Sembunyikan jendela","Ẩn cửa sổ","ซ่อนหน้าต่าง"},
        ["Install"] = new[]{"Instalar","Installer","Installieren","Instalar","Установить","Instal","Cài đặt","ติดตั้ง"},
        ["Install RigRoom"] = new[]{"Instalar RigRoom","Installer RigRoom","RigRoom installieren","Instalar RigRoom","Установить RigRoom","Instal RigRoom","Cài đặt RigRoom","ติดตั้ง RigRoom"},
        ["Launchable items"] = new[]{"Elementos disponibles","Éléments disponibles","Startbare Elemente","Itens disponíveis","Доступные элементы","Item yang dapat dibuka","Mục có thể khởi chạy","รายการที่เปิดได้"},
        ["Memory"] = new[]{"Memoria","Mémoire","Arbeitsspeicher","Memória","Память","Memori","Bộ nhớ","หน่วยความจำ"},
        ["New code"] = new[]{"Código nuevo","Nouveau code","Neuer Code","Novo código","Новый код","Kode baru","Mã mới","รหัสใหม่"},
        ["One-time connection code"] = new[]{"Código de conexión de un solo uso","Code de connexion à usage unique","Einmaliger Verbindungscode","Código de conexão de uso único","Одноразовый код подключения","Kode koneksi sekali pakai","Mã kết nối dùng một lần","รหัสเชื่อมต่อแบบใช้ครั้งเดียว"},
        ["PC address"] = new[]{"Dirección del PC","Adresse du PC","PC-Adresse","Endereço do PC","Адрес ПК","Alamat PC","Địa chỉ PC","ที่อยู่พีซี"},
        ["PC status"] = new[]{"Estado del PC","État du PC","PC-Status","Status do PC","Состояние ПК","Status PC","Trạng thái PC","สถานะพีซี"},
        ["Preparing the update"] = new[]{"Preparando la actualización","Préparation de la mise à jour","Update wird vorbereitet","Preparando a atualização","Подготовка обновления","Menyiapkan pembaruan","Đang chuẩn bị bản cập nhật","กำลังเตรียมการอัปเดต"},
        ["Public demo · Connection disabled"] = new[]{"Demostración pública · Conexión desactivada","Démo publique · Connexion désactivée","Öffentliche Demo · Verbindung deaktiviert","Demonstração pública · Conexão desativada","Публичная демонстрация · Подключение отключено","Demo publik · Koneksi dinonaktifkan","Bản demo công khai · Đã tắt kết nối","เดโมสาธารณะ · ปิดการเชื่อมต่อ"},
        ["Required RigRoom update"] = new[]{"Actualización obligatoria de RigRoom","Mise à jour de RigRoom requise","Erforderliches RigRoom-Update","Atualização obrigatória do RigRoom","Требуется обновление RigRoom","Pembaruan RigRoom diperlukan","Cần cập nhật RigRoom","ต้องอัปเดต RigRoom"},
        ["RigRoom is up to date"] = new[]{"RigRoom está actualizado","RigRoom est à jour","RigRoom ist aktuell","O RigRoom está atualizado","RigRoom обновлён","RigRoom sudah terbaru","RigRoom đã được cập nhật","RigRoom เป็นเวอร์ชันล่าสุด"},
        ["Send files to PC"] = new[]{"Enviar archivos al PC","Envoyer des fichiers au PC","Dateien an den PC senden","Enviar arquivos ao PC","Отправить файлы на ПК","Kirim file ke PC","Gửi tệp đến PC","ส่งไฟล์ไปยังพีซี"},
        ["Service"] = new[]{"Servicio","Service","Dienst","Serviço","Служба","Layanan","Dịch vụ","บริการ"},
        ["Sign in"] = new[]{"Iniciar sesión","Se connecter","Anmelden","Entrar","Войти","Masuk","Đăng nhập","เข้าสู่ระบบ"},
        ["Sign out"] = new[]{"Cerrar sesión","Se déconnecter","Abmelden","Sair","Выйти","Keluar","Đăng xuất","ออกจากระบบ"},
        ["Sign up"] = new[]{"Crear cuenta","Créer un compte","Registrieren","Criar conta","Создать аккаунт","Daftar","Tạo tài khoản","สมัครบัญชี"},
        ["Try again"] = new[]{"Reintentar","Réessayer","Erneut versuchen","Tentar novamente","Повторить","Coba lagi","Thử lại","ลองอีกครั้ง"},
        ["Update"] = new[]{"Actualizar","Mettre à jour","Aktualisieren","Atualizar","Обновить","Perbarui","Cập nhật","อัปเดต"},
        ["Update check"] = new[]{"Comprobación de actualizaciones","Recherche de mises à jour","Updateprüfung","Verificação de atualização","Проверка обновлений","Pemeriksaan pembaruan","Kiểm tra bản cập nhật","ตรวจสอบการอัปเดต"},
        ["Update check failed"] = new[]{"No se pudo comprobar la actualización","Échec de la recherche de mise à jour","Updateprüfung fehlgeschlagen","Falha ao verificar atualização","Не удалось проверить обновления","Pemeriksaan pembaruan gagal","Kiểm tra bản cập nhật thất bại","ตรวจสอบการอัปเดตไม่สำเร็จ"},
        ["Update now"] = new[]{"Actualizar ahora","Mettre à jour maintenant","Jetzt aktualisieren","Atualizar agora","Обновить сейчас","Perbarui sekarang","Cập nhật ngay","อัปเดตตอนนี้"},
        ["Waiting for Windows"] = new[]{"Esperando a Windows","En attente de Windows","Warten auf Windows","Aguardando o Windows","Ожидание Windows","Menunggu Windows","Đang chờ Windows","กำลังรอ Windows"},
        ["The update completed and the installed build was verified."] = new[]{"La actualización terminó y se verificó la compilación instalada.","La mise à jour est terminée et la version installée a été vérifiée.","Das Update wurde abgeschlossen und der installierte Build wurde geprüft.","A atualização foi concluída e a compilação instalada foi verificada.","Обновление завершено, установленная сборка проверена.","Pembaruan selesai dan build yang terpasang telah diverifikasi.","Đã cập nhật xong và xác minh bản dựng đã cài đặt.","อัปเดตเสร็จแล้วและตรวจสอบบิลด์ที่ติดตั้งแล้ว"},
        ["RigRoom update completed"] = new[]{"Actualización de RigRoom completada","Mise à jour de RigRoom terminée","RigRoom-Update abgeschlossen","Atualização do RigRoom concluída","Обновление RigRoom завершено","Pembaruan RigRoom selesai","Cập nhật RigRoom hoàn tất","อัปเดต RigRoom เสร็จแล้ว"}
    };
}
