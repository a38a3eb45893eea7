-- 테스트 자료 (run.sh test 가 스키마 다음에 넣는다)
SET search_path TO econnet;
INSERT INTO dzz_user (id_user, nm_user, id_password, yn_logindeny) VALUES
    ('tuser', '테스트', 'tpass', 'N'),
    ('tdeny', '차단', 'tpass', 'Y');
INSERT INTO dzz_wh_share (no_guid, id_owner, cd_prefix, nm_share, cd_access) VALUES
    ('a1111111-1111-1111-1111-111111111111', 'test-share-a', 'up/', '업로드 공유', 'A'),
    ('b2222222-2222-2222-2222-222222222222', 'test-share-r', 'docs/', '읽기 공유', 'R');
INSERT INTO dsa_employee (cd_site, no_emp, nm_emp, no_mobile) VALUES
    ('T01', 'E100', '이영희', '01098765432'),
    ('T01', 'E101', '박민수', '01011112222');
